using System;
using System.IO;
using System.Linq;
using BusinessRulesLibrary;

namespace ValidateRecord
{
    /// <summary>
    /// Example: loads the rules folder beside the program, builds an infant record from field=value arguments,
    /// validates it and prints each field's value, status and errors, then the record's status.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // An absolute path: XmlRuleParser joins a relative one to the program folder with '\'.
            string rules = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rules");
            RulesController.LoadFromXmlFiles(rules);
            RulesController.LoadFormFieldsFromXml(rules);

            var record = new InfantRecord();
            foreach (string arg in args)
            {
                string[] pair = arg.Split(new[] { '=' }, 2);
                record.UpdateFieldValue(pair[0], pair.Length > 1 ? pair[1] : "");
            }
            record.ValidateRecord(false);

            foreach (FieldData field in record.RecordData.Values)
            {
                string errors = string.Join("; ", field.Errors.Select(e => e + " " + RulesController.ErrorMessages[e].Message.Replace("[var]", field.Name)));
                Console.WriteLine("{0,-20} {1,-12} {2}{3}{4} {5}", field.Name, field.Value, field.Status, field.Hidden ? " hidden" : "", field.Locked ? " locked" : "", errors);
            }
            Console.WriteLine("Status: " + record.Status);
        }
    }
}
