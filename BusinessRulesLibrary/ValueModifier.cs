/*
 * Optionally takes the reciprocal of a float, then negates it. With both flags set, 4 gives -0.25,
 * and inverting 0 gives infinity.
 */
namespace BusinessRulesLibrary
{
    public class ValueModifier
    {
        public bool Invert { get; set; }
        public bool Subtract { get; set; }

        public float Value(float value)
        {
            if (Invert)
            {
                value = 1 / value;
            }
            if (Subtract)
            {
                value = value * -1;
            }
            return value;
        }

    }
}
