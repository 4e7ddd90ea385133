/*
 * Builds a readable list of an enum's member names for error messages. It skips any member named
 * none in any letter case, and if the names cannot be read it logs the error and returns an empty
 * string.
 */
using System;

namespace Talvezo.RTD.Server
{
    public class DataUtilities
    {
        public static string GetValidValuesHint(Type enumType)
        {
            try
            {
                string[] enumValues = Enum.GetNames(enumType);
                string values = string.Empty;
                foreach (string value in enumValues)
                {
                    if (value.ToLower() == "none")
                    {
                        continue;
                    }
                    // With names None, Buy and Sell this builds "Buy, Sell", because the comma
                    // goes in only once a name has already been kept.
                    values += (values != string.Empty ? ", " : "") + value;
                }
                return "Valid Values[ " + values + " ]";
            }
            catch (Exception e)
            {
                Logger.Current.Log("Error in GetValidValuesHint.", e);
            }
            return "";
        }
    }
}
