/*
 * Flattens a link's parameters into a Name=Value; connection string and adds a SQLite version key
 * for engines other than MS SQL.
 */
using FenroNor.AcPlantCommon;
using Autodesk.ProcessPower.DataObjects;
using log4net;
using System;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SQLite;

namespace FenroNor.AcPlant.Database
{
    public static class DBLinkExtensions
    {
        public static string ToConnectionString(this PnPDatabaseLink link)
        {
            string conString = "";
            foreach (PnPConnectionParameter parameter in link)
            {
                // DatabaseEngine and GrantPublicRole are link settings, not connection keys, so
                // they are left out.
                if (!parameter.Name.Equals("DatabaseEngine") &&
                     !parameter.Name.Equals("GrantPublicRole"))
                    conString += parameter.Name + "=" + parameter.Value.ToString() + ";";
            }

            // Example: a SQLite link gives "Data Source=a.sqlite;Version=3;".
            if (!link.DatabaseEngine.Contains("PnPMsSQLDbEngine"))
                conString += "Version=3;";

            return conString;
        }
    }
}
