using System;
using garmeTra;
using System.Xml.Linq;
using System.Net;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace BusinessRulesLibrary
{
    #region RulesController

    /// <summary>
    /// Absraction layer for finding field definitions, relationships between fields and their associated rules
    /// </summary>
    public static class RulesController
    {
        private static SurgeryCodes _surgeryCodes;
        private static BirthDefects _birthDefects;
        private static TransferCodes _transferCodes;
        private static BacterialPathogens _bacterialPathogens;
        private static CongenitalInfections _congenitalInfections;
        private static InfantErrorMessages _infantErrorMessages;
        private static FieldRelationships _fieldRelationships;

        /// <summary>
        /// Keyed by birth year. Each value maps field name (case-insensitive) to
        /// BusinessFieldDefinition in dependency order, as built by
        /// GetBusinessFieldDefinitionsOrderedDictionaries.
        /// </summary>
        public static Dictionary<int, OrderedDictionary> FieldDefinitions { get; set; }
        public static List<FieldRelationship> FieldRelationships => _fieldRelationships;

        /// <summary>
        /// These return null until a load method has populated the backing set.
        /// </summary>
        public static Dictionary<string, ILookupValue> SurgeryCodes => _surgeryCodes?.GetDictionary;
        public static Dictionary<string, ILookupValue> BirthDefects => _birthDefects?.GetDictionary;
        public static Dictionary<string, ILookupValue> TransferCodes => _transferCodes?.GetDictionary;
        public static Dictionary<string, ILookupValue> BacterialPathogens => _bacterialPathogens?.GetDictionary;
        public static Dictionary<string, ILookupValue> CongenitalInfections => _congenitalInfections?.GetDictionary;
        public static Dictionary<int, InfantErrorMessage> ErrorMessages => _infantErrorMessages?.GetDictionary;


        public static List<FormField> FormFields { get; set; }

        public class FormField
        {
            public string Form { get; set; }
            public string Field { get; set; }
        }

        /// <summary>
        /// Given a path to the xml files, this loads the field definitions and related lookup values and rule tables.
        /// Once this has run, access the fields definitions dictionary and/or the lookup sets to be used as applicable
        /// </summary>
        /// <param name="pathToXmlFiles"></param>
        /// <param name="overwriteFromXml"></param>
        public static void LoadFromXmlFiles(string pathToXmlFiles, bool overwriteFromXml = true)
        {
            // All files are read before any set is replaced, so a missing or malformed file throws
            // before the current lookups are touched.
            XElement bDefinitions = XmlRuleParser.LoadXmlFromPath(pathToXmlFiles + "/FieldDefinitions.xml");
            XElement xSurgeryCodes = XmlRuleParser.LoadXmlFromPath(pathToXmlFiles + "/surgeryCodes.xml");
            XElement xBirthDefects = XmlRuleParser.LoadXmlFromPath(pathToXmlFiles + "/birthDefects.xml");
            XElement xTransferCodes = XmlRuleParser.LoadXmlFromPath(pathToXmlFiles + "/transferCodes.xml");
            XElement xBacterialPathogenCodes = XmlRuleParser.LoadXmlFromPath(pathToXmlFiles + "/bacterialPathogenCodes.xml");
            XElement xCongenitalInfectionCodes = XmlRuleParser.LoadXmlFromPath(pathToXmlFiles + "/congenitalInfectionCodes.xml");
            XElement xFieldRelationships = XmlRuleParser.LoadXmlFromPath(pathToXmlFiles + "/fieldRelationships.xml");
            XElement errorMessages = XmlRuleParser.LoadXmlFromPath(pathToXmlFiles + "/ErrorMessages.xml");

            _surgeryCodes = new SurgeryCodes();
            _surgeryCodes.LoadFromXml(xSurgeryCodes, BusinessFieldDefinition.DefaultNamespace);
            _birthDefects = new BirthDefects();
            _birthDefects.LoadFromXml(xBirthDefects, BusinessFieldDefinition.DefaultNamespace);
            _transferCodes = new TransferCodes();
            _transferCodes.LoadFromXml(xTransferCodes, BusinessFieldDefinition.DefaultNamespace);
            _infantErrorMessages = new InfantErrorMessages();
            _infantErrorMessages.LoadFromXml(errorMessages, BusinessFieldDefinition.DefaultNamespace);
            _bacterialPathogens = new BacterialPathogens();
            _bacterialPathogens.LoadFromXml(xBacterialPathogenCodes, BusinessFieldDefinition.DefaultNamespace);
            _congenitalInfections = new CongenitalInfections();
            _congenitalInfections.LoadFromXml(xCongenitalInfectionCodes, BusinessFieldDefinition.DefaultNamespace);
            _fieldRelationships = new FieldRelationships();
            _fieldRelationships.LoadFromXml(xFieldRelationships, BusinessFieldDefinition.DefaultNamespace);


            // With overwriteFromXml false, field definitions that are already loaded are kept. The
            // lookup sets and relationships above are always replaced.
            if (FieldDefinitions == null || overwriteFromXml)
            {
                BusinessFieldDefinitions fieldDefinitions = new BusinessFieldDefinitions();
                fieldDefinitions.LoadFromXml(bDefinitions, BusinessFieldDefinition.DefaultNamespace);
                // LoadDependencies runs before the ordering step, which reads each field's
                // GetDependentFields.
                fieldDefinitions.LoadDependencies();
                FieldDefinitions = GetBusinessFieldDefinitionsOrderedDictionaries(fieldDefinitions);
            }

        }

        /// <summary>
        /// Flattens Forms.xml into one FormField per Field element. Form or Field elements without
        /// a Name attribute are skipped. Names are matched without a namespace.
        /// </summary>
        public static void LoadFormFieldsFromXml(string pathToXmlFiles)
        {
            XElement xForms = XmlRuleParser.LoadXmlFromPath(pathToXmlFiles + "/Forms.xml");
            // Replaced wholesale on each call rather than appended to.
            FormFields = new List<FormField>();
            foreach (XElement xForm in xForms.Elements("Form"))
            {
                XAttribute xFormName = xForm.Attribute("Name");
                if (xFormName != null)
                {
                    string formName = xFormName.Value;
                    foreach (XElement xField in xForm.Elements("Field"))
                    {
                        XAttribute xFieldName = xField.Attribute("Name");
                        if (xFieldName != null)
                        {
                            FormField formField = new FormField
                            {
                                Form = formName,
                                Field = xFieldName.Value
                            };
                            FormFields.Add(formField);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the error messages from the database.
        /// </summary>
        /// <param name="connectionString"></param>
        public static void LoadErrorMessagesFromDataBase(string connectionString)
        {
            // Load error messages
            _infantErrorMessages = new InfantErrorMessages {ConnectionString = connectionString};
            _infantErrorMessages.FetchDataFromDatabase();
        }

        /// <summary>
        /// Loads the surgery codes from the database.
        /// </summary>
        /// <param name="connectionString"></param>
        public static void LoadSurgeryCodesFromDatabase(string connectionString)
        {
            // Load surgery codes
            _surgeryCodes = new SurgeryCodes {ConnectionString = connectionString};
            _surgeryCodes.FetchDataFromDatabase();
        }

        /// <summary>
        /// Loads the birth defect codes from the database.
        /// </summary>
        /// <param name="connectionString"></param>
        public static void LoadBirthDefectCodesFromDatabase(string connectionString)
        {
            // Load birth defect codess
            _birthDefects = new BirthDefects {ConnectionString = connectionString};
            _birthDefects.FetchDataFromDatabase();
        }

        /// <summary>
        /// Loads the transfer codes from the database.
        /// </summary>
        /// <param name="connectionString"></param>
        public static void LoadTransferCodesFromDatabase(string connectionString)
        {
            // Load transfer codess
            _transferCodes = new TransferCodes {ConnectionString = connectionString};
            _transferCodes.FetchDataFromDatabase();
        }

        /// <summary>
        /// Loads the bacterial pathogen codes from the database.
        /// </summary>
        /// <param name="connectionString"></param>
        public static void LoadBacterialPathogensFromDatabase(string connectionString)
        {
            // Load pathoens codes
            _bacterialPathogens = new BacterialPathogens {ConnectionString = connectionString};
            _bacterialPathogens.FetchDataFromDatabase();
        }

        /// <summary>
        /// Loads the congenital infection codes from the database.
        /// </summary>
        /// <param name="connectionString"></param>
        public static void LoadCongenitalInfectionsFromDatabase(string connectionString)
        {
            // Load infectionss codes
            _congenitalInfections = new CongenitalInfections {ConnectionString = connectionString};
            _congenitalInfections.FetchDataFromDatabase();
        }

        /// <summary>
        /// Loads the field definitions from the database and orders them by birth year.
        /// </summary>
        /// <param name="connectionString"></param>
        public static void LoadFieldDefinitionsFromDatabase(string connectionString)
        {
            // Load field definitions
            BusinessFieldDefinitions definitions = new BusinessFieldDefinitions {ConnectionString = connectionString};
            definitions.FetchDataFromDatabase();
            definitions.LoadDependencies();
            // If ordering throws on a circular dependency, FieldDefinitions keeps its previous
            // value because the assignment never runs.
            FieldDefinitions = GetBusinessFieldDefinitionsOrderedDictionaries(definitions);
        }

        /// <summary>
        /// Loads the field relationships from the database.
        /// </summary>
        /// <param name="connectionString"></param>
        public static void LoadFieldRelationshipsFromDatabase(string connectionString)
        {
            // Load field relationships
            _fieldRelationships = new FieldRelationships {ConnectionString = connectionString};
            _fieldRelationships.FetchDataFromDatabase();
        }

        /// <summary>
        /// Loads codes from the code web services
        /// </summary>
        /// <param name="url"></param>
        /// <param name="webProxy"></param>
        /// <exception cref="Exception"></exception>
        public static void LoadFromCodeServices(string url, WebProxy webProxy)
        {
            Services services = new Services();
            // Fails before any set is replaced, so an unreachable service leaves previously loaded
            // data in place.
            if (!services.TestWebService(url, webProxy))
            {
                throw new Exception("Could not communicate with the Contoso Registry URL service.  Please check your web proxy settings and try again.");
            }

            // Load surgery codes
            _surgeryCodes = new SurgeryCodes();
            _surgeryCodes.FetchDataFromWebService(services.GetServiceUrl("Surgery Codes"), null, webProxy);

            // Load birth defect codess
            _birthDefects = new BirthDefects();
            _birthDefects.FetchDataFromWebService(services.GetServiceUrl("Birth Defect Codes"), null, webProxy);

            // Load transfer codess
            _transferCodes = new TransferCodes();
            _transferCodes.FetchDataFromWebService(services.GetServiceUrl("Transfer Codes"), null, webProxy);

            // Load pathoens codes
            _bacterialPathogens = new BacterialPathogens();
            _bacterialPathogens.FetchDataFromWebService(services.GetServiceUrl("Bacterial Pathogens"), null, webProxy);

            // Load infectionss codes
            _congenitalInfections = new CongenitalInfections();
            _congenitalInfections.FetchDataFromWebService(services.GetServiceUrl("Congenital Infections"), null, webProxy);

            _infantErrorMessages = new InfantErrorMessages();
            _infantErrorMessages.FetchDataFromWebService(services.GetServiceUrl("Infant Error Messages"), null, webProxy);

            _fieldRelationships = new FieldRelationships();
            _fieldRelationships.FetchDataFromWebService(services.GetServiceUrl("FieldRelationships"), null, webProxy);

            BusinessFieldDefinitions fieldDefinitions = new BusinessFieldDefinitions();
            fieldDefinitions.FetchDataFromWebService(services.GetServiceUrl("Fields"), null, webProxy);
            fieldDefinitions.LoadDependencies();
            FieldDefinitions = GetBusinessFieldDefinitionsOrderedDictionaries(fieldDefinitions);
        }

        /// <summary>
        /// Checks for fields that will lose their value if changed from fieldName to fieldValue
        /// </summary>
        /// <param name="fieldName">Field to change</param>
        /// <param name="fieldValue">Value to change field to</param>
        /// <param name="ir">InfantRecord object</param>
        /// <returns></returns>
        public static List<BusinessFieldDefinition> CheckForValueLossOnHidden(string fieldName, string fieldValue, InfantRecord ir)
        {
            // Collects fields that currently hold a value and would lose it. That happens when the
            // field has no definition for the birth year after the change, or when it would become
            // hidden.
            List<BusinessFieldDefinition> fields = new List<BusinessFieldDefinition>();
            InfantRecord testRecord = TestInteractions(fieldName, fieldValue, ir);
            foreach (KeyValuePair<string, FieldData> kvp in ir.RecordData)
            {
                FieldData field = kvp.Value;
                // The OrderedDictionary indexer returns null for a missing key instead of
                // throwing, which is what the null checks rely on.
                BusinessFieldDefinition originalField = (BusinessFieldDefinition) FieldDefinitions[ir.BirthYear][kvp.Key];
                if (originalField == null)
                    continue; // Skip fields not in FieldDefinitions
                // Changing the field can change BirthYear, so the definition is looked up again
                // under the test record's year.
                if (FieldDefinitions[testRecord.BirthYear][kvp.Key] == null && !String.IsNullOrEmpty(field.Value))
                {
                    fields.Add(originalField);
                }
                else
                {
                    FieldData newField = testRecord.RecordData[kvp.Key];
                    if (!field.Hidden && newField.Hidden && !String.IsNullOrEmpty(field.Value))
                    {
                        fields.Add(originalField);
                    }
                }
            }

            return fields;
        }

        public static InfantRecord TestInteractions(string fieldName, string fieldValue, InfantRecord ir)
        {
            // Works on a fresh copy so the proposed change and the recalculation never alter the
            // caller's record.
            InfantRecord testRecord = new InfantRecord(ir.SuppressInteractionRulesOnValidate);
            foreach (KeyValuePair<string, FieldData> kvp in ir.RecordData)
            {
                // ExternalField and Overridden are copied along with each value; Hidden is not
                // copied.
                testRecord.UpdateFieldValue(kvp.Key, kvp.Value.Value, externalField: kvp.Value.ExternalField, overridden: kvp.Value.Overridden);
            }
            // Applied after the copy so the proposed value replaces the current one.
            testRecord.UpdateFieldValue(fieldName, fieldValue);
            testRecord.HideAndCalculateFieldValues(true, false);
            return testRecord;
        }

        /// <summary>
        /// Gotta order the field definitions so chained related things work better.
        /// Be aware that since we used a dictionary, the height is important to set in an order that makes sense.
        /// </summary>
        /// <param name="definitions"></param>
        /// <returns></returns>
        public static Dictionary<int, OrderedDictionary> GetBusinessFieldDefinitionsOrderedDictionaries(BusinessFieldDefinitions definitions)
        {
            Dictionary<int, OrderedDictionary> ordered = new Dictionary<int, OrderedDictionary>();
            // Builds one set per birth year for five years, from the current year + 1 down to the
            // current year − 3.
            for(int i = -1; i < 4; i++)
            {
                int birthYear = DateTime.Now.Year - i;
                BusinessFieldDefinitions sortedDefinitions = definitions.GetDefinitionsByBirthYear(birthYear);
                // Keys ignore case, so lookups by field name are case-insensitive.
                OrderedDictionary orderedDictionary = new OrderedDictionary(StringComparer.InvariantCultureIgnoreCase);

                // Each pass adds every field whose dependencies have all been added already,
                // ignoring a self-reference, then removes those fields. It repeats until none
                // remain. For example, if B depends on A, pass one adds A and pass two adds B.
                while (sortedDefinitions.Count > 0) //loop sorting until finished
                {
                    int checkLength = sortedDefinitions.Count;
                    foreach (BusinessFieldDefinition field in sortedDefinitions) //loop all field defs
                    {
                        // Fields added earlier in this same pass are still in sortedDefinitions,
                        // so a field that depends on them waits for the next pass.
                        bool dependenciesAdded = true; // consider true until proven false
                        foreach (var dependentField in field.GetDependentFields)
                        {
                            //if there exists another unadded field that this field depends on, don't add it yet
                            if (sortedDefinitions.Exists(f => f.FieldName == dependentField) && dependentField != field.FieldName)
                            {
                                dependenciesAdded = false;
                            }
                        }
                        if (dependenciesAdded)
                        {
                            orderedDictionary.Add(field.FieldName, field); //add this field
                        }
                    }

                    foreach (BusinessFieldDefinition field in orderedDictionary.Values)
                    {
                        // Removal waits until the pass is finished, so every field in a pass is
                        // judged against the same remaining set.
                        sortedDefinitions.Remove(field); //remove added fields
                    }

                    //circular reference logic
                    if (checkLength == sortedDefinitions.Count) //if there are no changes in length
                    {
                        throw new Exception("Cannot order the field definitions. Circular reference detected.");
                    }
                }

                ordered.Add(birthYear, orderedDictionary);
            }          

            return ordered;
        }

        public static BusinessFieldDefinition GetBusinessFieldDefinitionByFieldName(string fieldName)
        {
            // Returns the definition from the first birth year that contains the field, in
            // dictionary enumeration order, or null if no year has it.
            return FieldDefinitions.Values.Where(dictionary => dictionary.Contains(fieldName)).Select(dictionary => dictionary[fieldName] as BusinessFieldDefinition).FirstOrDefault();
        }
    }

    #endregion
}
