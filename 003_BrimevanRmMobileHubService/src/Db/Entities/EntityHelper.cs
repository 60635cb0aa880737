/*
 * Builds a parameterized INSERT statement by reflection, using the type name as the table name and
 * each public property as a column. Properties carrying NonDatabaseInsertableFieldAttribute are
 * always skipped, and those carrying PreTwelveVersionFieldAttribute are skipped when the version
 * parses to 11 or less. For LaybyDesc the result is "Insert Into
 * [LaybyDesc]([Line_Id],[Description])Values(?,?)" followed by a line break.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class EntityHelper
    {
        public string CreateStatementInsert(Type t, string version="")
        {
            var sb = new StringBuilder();
            sb.Append($"Insert Into [{t.Name}](");

            string paramList = "";
            string fieldList = "";

            foreach (var propertyInfo in t.GetProperties())
            {
                var attributes = propertyInfo.GetCustomAttributes(false);
                // The attribute's exact type is compared, so a subclass of the attribute would not
                // exclude a property.
                var isNonDatabaseInsertable = attributes.Any(a => a.GetType() == typeof(NonDatabaseInsertableFieldAttribute));
                if (isNonDatabaseInsertable)
                {
                    continue;
                }

                // An empty, whitespace or unparsable version turns off version filtering, so every
                // other property is kept. A version of "11.5" parses above 11 and keeps pre-twelve
                // fields.
                if (!string.IsNullOrWhiteSpace(version))
                {
                    if (double.TryParse(version, out var parsedVersion))
                    {
                        if (parsedVersion <= 11)
                        {
                            var isPreTwelveField = attributes.Any(a => a.GetType() == typeof(PreTwelveVersionFieldAttribute));
                            if (isPreTwelveField)
                            {
                                continue;
                            }
                        }
                    }
                }

                paramList += $"?,";
                fieldList += $"[{propertyInfo.Name}],";
            }

            // Strips the one trailing comma left by the loop. A type with no insertable properties
            // would produce "()Values()".
            fieldList = fieldList.TrimEnd(',');
            paramList = paramList.TrimEnd(',');

            sb.Append($"{fieldList})");
            sb.AppendLine($"Values({paramList})");
            return sb.ToString();
        }
    }
}
