/*
 * Signature for the callback that carries status text from a sender.
 */
namespace quaraRia
{
    public delegate void MessageHandler(object sender, string message);
}
