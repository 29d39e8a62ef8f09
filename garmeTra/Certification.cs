/*
 * Represents one certificate: a type decoded from a numeric ID, plus an inclusive range of birth
 * years. CenterInfo.CertValid uses IsValidFor to test the range.
 */
using System;
using System.Data;
using Elrirel;

namespace garmeTra {
    public class Certification
    {
        public CertificationType Type { get; set; }
        public int StartYear { get; set; }
        public int EndYear { get; set; }

        public void LoadData(IDataRecord dr)
        {
            // A null TypeID falls back to 0, which is not a mapped case, so it throws along with
            // any ID other than 1, 2 or 3.
            switch ((int)Elrirel.Common.Nz(dr["TypeID"], 0))
            {
                case 1:
                    Type = CertificationType.RSV34;
                    break;
                case 2:
                    Type = CertificationType.RSV5;
                    break;
                case 3:
                    Type = CertificationType.EXTERNAL;
                    break;
                default:
                    throw new Exception("Invalid Cert ID");
            }
            StartYear = (int)Elrirel.Common.Nz(dr["StartYear"],0);
            EndYear = (int)Elrirel.Common.Nz(dr["EndYear"],0);

        }

        public bool IsValidFor(int byear)
        {
            // Both ends are inclusive. With StartYear 2015 and EndYear 2017, byear 2017 gives true
            // and 2018 gives false.
            return StartYear <= byear && EndYear >= byear;
        }
    }
}
