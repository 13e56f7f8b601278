/*
 * Resolves the upper-cased sheet name to an enum type through CSVAdapter and returns the named
 * record member, or null when the type or member is missing.
 */
using System;

public static class CSVUtility
{
    public static Type GetType(string typeName)
    {
        return CSVAdapter.GetType(typeName);
    }

    public static Enum SafeCast(string sheet, string record)
    {
        if (GetType(sheet.ToUpper()) != null && Enum.IsDefined(GetType(sheet.ToUpper()), record))
        {
            return (Enum)Enum.Parse(GetType(sheet.ToUpper()), record);
        }
        return null;
    }
}
