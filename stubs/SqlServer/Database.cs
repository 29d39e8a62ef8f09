// The SQL Server stand-in's database: in-memory tables and the eNICQ stored procedures over them,
// each written from what its callers in the libraries send and read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn
{
    public class Row : Dictionary<string, object>
    {
        public Row() : base(StringComparer.OrdinalIgnoreCase) { }
        public Row(IDictionary<string, object> values) : base(values, StringComparer.OrdinalIgnoreCase) { }
    }

    public class Call
    {
        public Call(string procedure)
        {
            Procedure = procedure;
        }

        public string Procedure { get; }
        public Row Parameters { get; } = new Row();

        public object this[string name] => Parameters.TryGetValue(name, out object value) ? value : null;
        public int Int(string name, int ifNull = -1) => this[name] == null ? ifNull : Convert.ToInt32(this[name]);

        /// <summary>The rows of the call's table-valued parameter, columns by ordinal.</summary>
        public List<object[]> Table => Parameters.Values.OfType<List<object[]>>().First();

        public override string ToString() =>
            Procedure + " " + string.Join(" ", Parameters.Select(p => p.Key + "=" + (p.Value is List<object[]> rows ? "[" + rows.Count + " rows]" : Database.Text(p.Value))));
    }

    public class Column
    {
        public string Name;
        public string Type; // int, tinyint, bit, datetime, str
    }

    public class ResultSet
    {
        public Column[] Columns;
        public List<object[]> Rows;
    }

    public class Result
    {
        public List<ResultSet> Sets = new List<ResultSet>();
        public int? Count;

        public override string ToString() =>
            string.Join(", ", Sets.Select(s => s.Rows.Count + " rows").Concat(Count.HasValue ? new[] { "count " + Count } : new string[0]));
    }

    public class Database
    {
        private readonly Dictionary<string, List<Row>> _tables = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Func<Call, Result>> _procedures = new Dictionary<string, Func<Call, Result>>(StringComparer.OrdinalIgnoreCase);

        private const string CenterColumns = "CenterID:int,CenterName,AccountManager,AMPhone,AMEmail,BlindID:int,Active:bit,VDETEnabled:bit,MRNMask,ADAdminGroup,ADUserGroup,PhiEnabled:bit,LicenseKey,LocallyInactive:bit,SubmissionInactive:bit,LocalMaxId:int";
        private const string InfantDataColumns = "CenterID:int,ELRIRELInfantID:int,FieldName,Value,ExternalField:bit,Overridden:bit";
        private const string EventColumns = "elrirelEventId:int,Application,Created:datetime,Updated:datetime,active:bit,NameID:int,UserCenterID:int,EventMessage,EventDetails,Occurences:int,IP,OS,Browser,ProgrammerNotes,AdditionalNotes,URL,CLR,hospNo:int,EventTypeID:int,LinkedEventID:int,Subroutine,Filename,Computer,LoggedUser,Severity:int,cookies,UserAgent,Version";

        public Database()
        {
            // code lists: saved from one table-valued parameter (columns in the order of the class's DataRow()), upserted by key
            CodeList("BirthDefects", "prcSaveBirthDefects", "prcGetBirthDefects,prcGetBirthDefectCodes", "Code,Description,StartYear:int,EndYear:int,DescriptionRequired:bit,Category:int", "Code");
            CodeList("SurgeryCodes", "prcSaveSurgeryCodes", "prcGetSurgeryCodes", "Code,Description,StartYear:int,EndYear:int,DescriptionRequired:bit,Category:int,Order:int", "Code");
            CodeList("TransferCodes", "prcSaveTransferCodes", "prcGetTransferCodes", "TransferCode,CenterName,CountryID:int,StateID:int,City,StartYear:int,EndYear:int,SortOrder", "TransferCode");
            CodeList("BacterialPathogens", "prcUpdateBacterialPathogens", "prcGetBacterialPathogens,prcGetBacterialPathogenCodes", "Code,Description,StartYear:int,EndYear:int,SortOrder:int", "Code");
            CodeList("CongenitalInfections", "prcUpdateCongenitalInfections", "prcGetCongenitalInfections,prcGetCongenitalInfectionCodes", "Code,Description,StartYear:int,EndYear:int,SortOrder:int", "Code");
            CodeList("InfantErrorMessages", "prcUpdateInfantErrorMessage", "prcGetInfantErrorMessages", "ErrorNumber:int,ErrorMessage,ErrorType:int", "ErrorNumber");
            CodeList("FieldRelationships", "prcUpdateFieldRelationships", "prcGetFieldRelationships", "ParentFieldID:int,ChildFieldID:int,ParentFieldName,ChildFieldName,Row:int,Column:int", "ParentFieldID,ChildFieldID");
            CodeList("FieldDefinitions", "prcUpdateFieldDefinitions", "prcGetFieldDefinitions",
                "FieldName,Created:datetime,Updated:datetime,DisplayName,Description,DataType,ControlID:int,SetID:int,StartYear:int,EndYear:int,BusinessRules,InteractionRules,CalculationRules,ExternalSource:bit,Destination:bit,DisplayOrder:int,HelpText,PhiField:bit,MinimumDataField:bit,CertType:int,ToolTip",
                "FieldName,StartYear", identity: "Code");
            CodeList("FieldSets", "prcUpdateFieldSets", "prcGetFieldSets", "SetID:int,Value,Description,SortOrder:int,LastUpdatedBy:int,Active:bit", "SetID,Value");
            CodeList("Countries", "prcSaveCountries", "prcGetCountries", "CountryID:int,CountryDesc", "CountryID");
            CodeList("States", "prcSaveStates", "prcGetStates", "StateCode:int,State,StateCd,CountryId:int", "StateCode");
            CodeList("ApplicationErrorMessages", "prcUpdateApplicationErrorMessages", "prcGetApplicationErrorMessages", "ErrorCode:int,SqlErrorCode:int,FriendlyMessage,Subroutine,Application,Severity:tinyint,Active:bit", "ErrorCode,SqlErrorCode");

            // centers
            _procedures["prcGetCenterInfo"] = c => Rows(Select(CenterColumns, Table("Centers")
                .Where(r => (c.Int("centerId") == -1 || Eq(r["CenterID"], c["centerId"])) && (Bool(c["includeInactive"]) || Bool(Get(r, "Active"))))
                .Select(r => new Row(r) { ["LocalMaxId"] = Table("InfantData").Where(i => Eq(i["CenterID"], r["CenterID"])).Select(i => Int(i["ELRIRELInfantID"])).DefaultIfEmpty(0).Max() })));
            _procedures["prcGetCenterCertifications"] = c => Rows(Select("TypeID:int,StartYear:int,EndYear:int", Table("CenterCertifications").Where(r => Eq(r["CenterID"], c["centerId"]))));
            _procedures["prcUpdateCenterInfoFromService"] = c =>
            {
                var center = new Row(c.Parameters.Where(p => !(p.Value is List<object[]>)).ToDictionary(p => p.Key, p => p.Value));
                Store("Centers", new[] { center }, "CenterID");
                Table("CenterCertifications").RemoveAll(r => Eq(r["CenterID"], c["CenterId"]));
                Table("CenterCertifications").AddRange(c.Table.Select(t => new Row { ["CenterID"] = c["CenterId"], ["TypeID"] = t[0], ["StartYear"] = t[1], ["EndYear"] = t[2] }));
                return new Result { Count = 1 };
            };
            _procedures["prcUpdateCenterActiveDirectoryGroups"] = c => new Result { Count = Update("Centers", "CenterID", c) };
            _procedures["prcUpdateCenterPhiEnabled"] = c => { Update("Centers", "CenterID", c); return new Result(); };
            _procedures["prcUpdateCenterSubmissionInactive"] = c => { Update("Centers", "CenterID", c); return new Result(); };
            _procedures["prcSaveLicenseKey"] = c => new Result { Count = Update("Centers", "CenterID", c) };
            _procedures["prcSetInfantDataUpdatedByCenter"] = c =>
            {
                List<Row> rows = Table("InfantData").Where(r => Eq(r["CenterID"], c["CenterId"])).ToList();
                rows.ForEach(r => r["Updated"] = true);
                return new Result { Count = rows.Count };
            };

            // settings
            _procedures["prcGetAppConfig"] = c => Rows(Select("AppConfigId:int,KeyName,Value,Updated:datetime", Table("AppConfig").Where(r => c.Int("appConfigId") == -1 || Eq(r["AppConfigId"], c["appConfigId"]))));
            _procedures["prcSaveAppConfig"] = c =>
            {
                var row = new Row { ["AppConfigId"] = c.Int("AppConfigId") == -1 ? null : c["AppConfigId"], ["KeyName"] = c["KeyName"], ["Value"] = c["Value"], ["Updated"] = DateTime.Now };
                Store("AppConfig", new[] { row }, "AppConfigId", "AppConfigId");
                return new Result { Count = Int(row["AppConfigId"]) };
            };
            _procedures["prcDeleteAppConfig"] = c => new Result { Count = Table("AppConfig").RemoveAll(r => Eq(r["AppConfigId"], c["appConfigId"])) };
            _procedures["prcServiceIsActive"] = c => Scalar("bit", Table("Services").Any(r => Eq(r["ServiceName"], c["serviceName"]) && Bool(Get(r, "Active"))));
            _procedures["prcGetUserServicePassphraseIdentifier"] = c => Scalar("int", Table("Centers").Select(r => (int?)Int(r["CenterID"])).Min());
            _procedures["prcGetUserServicePassphrase"] = c => Scalar("str", Table("AppConfig").Where(r => Eq(r["KeyName"], "DBGuid")).Select(r => r["Value"]).FirstOrDefault());

            // infants
            _procedures["prcGetInfantData"] = c => Rows(Select(InfantDataColumns, Table("InfantData")
                .Where(r => Eq(r["CenterID"], c["CenterId"]) && (c.Int("ElrirelInfantId") == -1 || Eq(r["ELRIRELInfantID"], c["ElrirelInfantId"])))
                .OrderBy(r => Int(r["ELRIRELInfantID"]))));
            _procedures["prcUpdateInfantData"] = c =>
            {
                Store("InfantData", c.Table.Select(t => new Row { ["CenterID"] = t[0], ["ELRIRELInfantID"] = t[1], ["FieldName"] = t[2], ["Value"] = t[3] }).ToList(), "CenterID,ELRIRELInfantID,FieldName");
                return Rows(Select("CenterID:int,ELRIRELInfantID:int,RecordStatus", c.Table.Where(t => Eq(t[2], "RecordStatus"))
                    .Select(t => new Row { ["CenterID"] = t[0], ["ELRIRELInfantID"] = t[1], ["RecordStatus"] = t[3] })));
            };
            _procedures["prcCheckMRN"] = c => Scalar("int", Table("InfantData")
                .Count(r => Eq(r["CenterID"], c["Center"]) && !Eq(r["ELRIRELInfantID"], c["ID"]) && Eq(r["FieldName"], "MEDICALRECORDNUMBER") && Eq(r["Value"], c["MRN"])));
            _procedures["prcSaveBatchInfantErrors"] = c => Count(Store("BatchInfantErrors", Named(c.Table, "Hospno,ID,FieldID,ErrorNumber"), "Hospno,ID"));
            _procedures["prcSaveInfantErrorsEnicq6"] = c => Count(Store("InfantErrors", Named(c.Table, "Hospno,ID,FieldName,ErrorNumber,BYear,ErrorMessage,ErrorType"), "Hospno,ID"));
            _procedures["prcSaveFormStatus"] = c => Count(Store("FormStatus", Named(c.Table, "HOSPNO,ID,RECSTAT,STAT28,STATDS,STATXF,STATSD,BRVersion,LastValidationDate"), "HOSPNO,ID"));

            // logging and events
            _procedures["prcLogErrorMessage"] = c => Scalar("int", Insert("ErrorLog", "ErrorId", c));
            _procedures["prcLogEvent"] = c => { Insert("EventLog", "EventLogId", c); return new Result(); };
            _procedures["prcSaveobdaZa"] = c =>
            {
                var row = new Row(c.Parameters) { ["Updated"] = DateTime.Now };
                if (c.Int("elrirelEventId") == -1)
                {
                    row["elrirelEventId"] = null;
                    row["Created"] = DateTime.Now;
                }
                Store("ElrirelEvents", new[] { row }, "elrirelEventId", "elrirelEventId");
                return Scalar("int", row["elrirelEventId"]);
            };
            _procedures["prcGetobdaZa"] = c => Rows(Select(EventColumns, Table("ElrirelEvents")
                .Where(r => (c.Int("elrirelEventID") == -1 || Eq(r["elrirelEventId"], c["elrirelEventID"]))
                            && (string.IsNullOrEmpty((string)c["application"]) || Eq(r["Application"], c["application"]))
                            && (c["startDateTime"] == null || (DateTime)r["Created"] >= (DateTime)c["startDateTime"]))));
        }

        public List<Row> Table(string name)
        {
            if (!_tables.TryGetValue(name, out List<Row> table))
            {
                _tables[name] = table = new List<Row>();
            }
            return table;
        }

        public Result Execute(Call call)
        {
            if (!_procedures.TryGetValue(call.Procedure, out Func<Call, Result> procedure))
            {
                // An unknown name throws KeyNotFoundException here, whereas SQL Server reports it
                // as error 2812, which SqlClient raises as a SqlException.
                throw new KeyNotFoundException("Could not find stored procedure '" + call.Procedure + "'.");
            }
            // One lock over every table runs calls one at a time, where SQL Server runs sessions
            // side by side.
            lock (_tables)
            {
                return procedure(call);
            }
        }

        private void CodeList(string table, string saveProcedure, string readProcedures, string columns, string keys, string identity = null)
        {
            string[] names = columns.Split(',').Select(c => c.Split(':')[0]).ToArray();
            _procedures[saveProcedure] = c => Count(Store(table, Named(c.Table, string.Join(",", names)), keys, identity));
            string readColumns = identity == null ? columns : columns + "," + identity + ":int";
            foreach (string procedure in readProcedures.Split(','))
            {
                _procedures[procedure] = c => Rows(Select(readColumns, Table(table)));
            }
        }

        private static List<Row> Named(List<object[]> rows, string columns)
        {
            string[] names = columns.Split(',');
            return rows.Select(values => new Row(names.Select((n, i) => new { n, v = values[i] }).ToDictionary(x => x.n, x => x.v))).ToList();
        }

        /// <summary>
        /// Replaces the rows whose key the new rows carry; a new row keeps the columns it does not set from the row
        /// it replaces, and gets the next identity when it has none.
        /// </summary>
        private int Store(string name, IList<Row> rows, string keys, string identity = null)
        {
            List<Row> table = Table(name);
            string[] keyNames = keys.Split(',');
            Func<Row, string> key = r => string.Join("|", keyNames.Select(k => Text(Get(r, k))));
            var newKeys = new HashSet<string>(rows.Select(key));
            var old = table.Where(r => newKeys.Contains(key(r))).GroupBy(key).ToDictionary(g => g.Key, g => g.First());
            table.RemoveAll(r => newKeys.Contains(key(r)));
            foreach (Row row in rows)
            {
                if (old.TryGetValue(key(row), out Row previous))
                {
                    foreach (var kvp in previous.Where(p => !row.ContainsKey(p.Key)))
                    {
                        row[kvp.Key] = kvp.Value;
                    }
                }
                if (identity != null && Get(row, identity) == null)
                {
                    // The next identity is the largest present plus one, so deleting the top row
                    // lets its number come back; a SQL Server IDENTITY column does not reuse
                    // values that way.
                    row[identity] = table.Select(r => Int(r[identity])).DefaultIfEmpty(0).Max() + 1;
                }
                table.Add(row);
            }
            return rows.Count;
        }

        private int Update(string name, string keyName, Call call)
        {
            List<Row> rows = Table(name).Where(r => Eq(r[keyName], call[keyName])).ToList();
            foreach (Row row in rows)
            {
                foreach (var p in call.Parameters)
                {
                    row[p.Key] = p.Value;
                }
            }
            return rows.Count;
        }

        private object Insert(string name, string identity, Call call)
        {
            var row = new Row(call.Parameters) { ["Created"] = DateTime.Now };
            Store(name, new[] { row }, identity, identity);
            return row[identity];
        }

        private static Result Rows(ResultSet set) => new Result { Sets = { set } };

        private static Result Count(int count) => new Result { Count = count };

        private static Result Scalar(string type, object value) =>
            Rows(new ResultSet { Columns = new[] { new Column { Name = "", Type = type } }, Rows = new List<object[]> { new[] { To(type, value) } } });

        /// <summary>A result set of the columns "Name:type,..." (type int, tinyint, bit, datetime, else nvarchar).</summary>
        private static ResultSet Select(string columns, IEnumerable<Row> rows)
        {
            Column[] cols = columns.Split(',').Select(c => c.Split(':')).Select(c => new Column { Name = c[0], Type = c.Length > 1 ? c[1] : "str" }).ToArray();
            return new ResultSet { Columns = cols, Rows = rows.Select(r => cols.Select(c => To(c.Type, Get(r, c.Name))).ToArray()).ToList() };
        }

        private static object Get(Row row, string name) => row.TryGetValue(name, out object value) ? value : null;

        private static object To(string type, object value)
        {
            // An empty string for a non-text column gives NULL here, whereas SQL Server converts
            // '' to 0 for int and tinyint and to 1900-01-01 for datetime.
            if (value == null || value is string s && s.Length == 0 && type != "str") return null;
            switch (type)
            {
                case "int": return Int(value);
                case "tinyint": return Convert.ToByte(value, CultureInfo.InvariantCulture);
                case "bit": return Bool(value);
                case "datetime": return value is DateTime ? value : DateTime.Parse(Text(value), CultureInfo.InvariantCulture);
                default: return Text(value);
            }
        }

        private static int Int(object value) => Convert.ToInt32(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Any other string, such as "2" or "yes", gives false here. SQL Server converts a nonzero
        /// numeric string like '2' to 1 and raises a conversion error for 'yes'.
        /// </summary>
        private static bool Bool(object value) => value is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : value != null && Convert.ToBoolean(value);

        private static bool Eq(object a, object b) => string.Equals(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Datetimes are written to the second, so Eq finds two datetimes in the same second equal,
        /// while SQL Server compares datetime values to fractions of a second.
        /// </summary>
        public static string Text(object value) => value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
