/*
 * Reads and writes typed settings in a Windows INI file through the kernel32 private-profile
 * functions, with one instance bound to a single file path. Every typed reader (bool, int, hex
 * int, long, double, colour) goes through ReadString, which can tell a missing key from an empty
 * one via KeyExists and, when Init is true, writes the default back for a missing key. Numeric
 * values use the invariant culture, and integers accept an optional "&H" or "0x" hex prefix.
 * Colours are stored as names taken from parallel name and value arrays, such as those built by
 * SetDefaultColourNames, and fall back to hex.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace BRATEVEL.Common
{
    /// <summary>
    /// Read and write values and colours in a http://en.wikipedia.org/wiki/INI_file to distribute application settings.
    ///
    /// Write values. e.g.
    ///  INIO.WriteInt("Params", "MaxThreads", -1)
    /// </summary>
    public class IniFile
    {

        // Declare ini file routines
        [DllImport("kernel32", SetLastError = true)]
        private static extern int WritePrivateProfileString(string pSection, string pKey, string pValue, string pFile);

        /// <summary>
        /// Byte-buffer overload, used when the result holds several null-separated names (section
        /// or key lists) or must be decoded by the caller.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern int GetPrivateProfileString(string pSection, string pKey, string pDefault, byte[] pReturn, int pBufferLen, string pFile);

        /// <summary>
        /// The StringBuilder overload has no CharSet, so C# marshals it as ANSI, which
        /// ReadStringAnsi relies on.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern int GetPrivateProfileString(string pSection, string pKey, string pDefault, StringBuilder Value, int pBufferLen, string pFile);

        [DllImport("kernel32", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetPrivateProfileStringW(string pSection, string pKey, string pDefault, StringBuilder Value, int pBufferLen, string pFile);

        public IniFile(string IniFilePath)
        {
            // Store the file path
            iniFilePath = IniFilePath;
        }

        /// <summary>
        /// Passing null for section, key and value asks Windows to flush its cached copy of the
        /// file to disk, so writes made so far reach the file.
        /// </summary>
        public void Flush()
        {
            // Write through cache
            WritePrivateProfileString(null, null, null, iniFilePath);
        }

        public void RemoveSection(string Section)
        {
            // A null key deletes the whole section with all its keys.
            WritePrivateProfileString(Section, null, null, iniFilePath);
        }

        // Function returns Nothing on error
        public string[] ReadSections()
        {
            string[] Retval = null;
            byte[] Buff = new byte[maxReadLen];
            // With a null section, the buffer receives every section name, each ending in a null,
            // plus one extra null at the end; Len counts the characters copied, not counting that
            // final null.
            int Len = GetPrivateProfileString(null, null, null, Buff, maxReadLen, iniFilePath);

            if (Len != 0)
            {
                // Len - 1 drops the last name's terminator so Split leaves no trailing empty
                // entry, e.g. "A\0B\0\0" gives Len 4, the text "A\0B", and ["A","B"]. ASCII
                // decoding turns any non-ASCII byte into '?'.
                Retval = new System.Text.ASCIIEncoding().GetString(Buff, 0, Len - 1).Split(Convert.ToChar(0));
            }

            return Retval;
        }

        public bool SectionExists(string Section)
        {
            bool Retval = false;
            byte[] Buff = new byte[maxReadLen];
            int Len = GetPrivateProfileString(null, null, null, Buff, maxReadLen, iniFilePath);

            if (Len != 0)
            {
                string[] Sections = new System.Text.ASCIIEncoding().GetString(Buff, 0, Len - 1).Split(Convert.ToChar(0));
                for (int i = 0; i < Sections.GetLength(0); i++)
                {
                    // Comparison ignores case, matching how Windows looks up sections.
                    if (string.Compare(Sections[i], Section, true) == 0) { Retval = true; break; }
                }
            }

            return Retval;
        }

        public void RemoveKey(string Section, string Key)
        {
            // A null value deletes only this key and leaves the rest of the section alone.
            WritePrivateProfileString(Section, Key, null, iniFilePath);
        }

        // Function returns an empty array when there are no keys
        public string[] ReadKeys(string Section)
        {
            string[] Retval = new string[] { };
            byte[] Buff = new byte[maxReadLen];
            // A null key returns every key name in the section, laid out the same way as in
            // ReadSections.
            int Len = GetPrivateProfileString(Section, null, null, Buff, maxReadLen, iniFilePath);

            if (Len != 0)
            {
                Retval = new System.Text.ASCIIEncoding().GetString(Buff, 0, Len - 1).Split(Convert.ToChar(0));
            }

            return Retval;
        }

        public bool KeyExists(string Section, string Key)
        {
            bool Retval = false;
            byte[] Buff = new byte[maxReadLen];
            int Len = GetPrivateProfileString(Section, null, null, Buff, maxReadLen, iniFilePath);

            if (Len != 0)
            {
                string[] Keys = new System.Text.ASCIIEncoding().GetString(Buff, 0, Len - 1).Split(Convert.ToChar(0));
                for (int i = 0; i < Keys.GetLength(0); i++)
                {
                    // Key names are matched without regard to case.
                    if (string.Compare(Keys[i], Key, true) == 0)
                    {
                        Retval = true;
                        break;
                    }
                }
            }

            return Retval;
        }

        public string ReadString(string Section, string Key, string Default, bool Init)
        {
            string Retval = ""; // Keep the compiler happy
            byte[] Buff = new byte[maxReadLen];
            // The API is given "" as its default, so Len 0 means the key is missing or its value
            // is empty; the branch below tells the two apart.
            int Len = GetPrivateProfileString(Section, Key, "", Buff, maxReadLen, iniFilePath);

            if (Len == 0)
            {
                // Key not found, possibly deleted key so don't save, or install error, so save
                if (KeyExists(Section, Key))
                {
                    // An existing but empty key stays empty and is never overwritten with the
                    // default.
                    Retval = "";
                }
                else
                {
                    // Only a missing key is seeded, and only when Init is true, so the file gains
                    // the default value on first use.
                    if (Init) { WriteString(Section, Key, Default); }
                    Retval = Default;
                }
            }
            else
            {
                // Bytes are decoded with the system's default code page, not ASCII.
                Retval = System.Text.Encoding.Default.GetString(Buff, 0, Len);
            }
            return Retval;
        }

        public string ReadStringAnsi(string Section, string Key, string Default, bool Init)
        {
            string Retval = "";
            StringBuilder Buff = new StringBuilder(maxReadLen);

            // Same missing-versus-empty handling as ReadString, but the ANSI API fills the
            // StringBuilder directly, so no manual decoding is needed.
            if (GetPrivateProfileString(Section, Key, "", Buff, Buff.Capacity, iniFilePath) == 0)
            {
                // Key not found, possibly deleted key so don't save, or install error, so save
                if (KeyExists(Section, Key))
                {
                    Retval = "";
                }
                else
                {
                    if (Init) { WriteString(Section, Key, Default); }
                    Retval = Default;
                }
            }
            else
            {
                Retval = Buff.ToString();
            }
            return Retval;
        }

        public string ReadStringUnicode(string Section, string Key, string Default, bool Init)
        {
            string Retval = "";
            StringBuilder Buff = new StringBuilder(maxReadLen);

            // Explicit wide-character API, so values outside the system code page come back
            // unchanged.
            if (GetPrivateProfileStringW(Section, Key, "", Buff, Buff.Capacity, iniFilePath) == 0)
            {
                // Key not found, possibly deleted key so don't save, or install error, so save
                if (KeyExists(Section, Key))
                {
                    Retval = "";
                }
                else
                {
                    if (Init) { WriteString(Section, Key, Default); }
                    Retval = Default;
                }
            }
            else
            {
                Retval = Buff.ToString();
            }
            return Retval;
        }

        public void WriteString(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, iniFilePath);
        }

        public bool ReadBool(string Section, string Key, bool Default, bool Init)
        {
            // The default becomes "True" or "False" so that a seeded key uses the same spelling
            // WriteBool writes.
            string S = ReadString(Section, Key, (Default == true ? "True" : "False"), Init);

            // Handle case variations
            switch (S.ToUpper())
            {
                // Matching is case-insensitive after ToUpper, so "yes", "On" and "1" all read as
                // true.
                case "TRUE":
                case "ON":
                case "YES":
                case "1":
                    return true;
                case "NO":
                case "OFF":
                case "FALSE":
                case "0":
                    return false;
                default:
                    // Any unrecognised text, including an empty existing value, gives the caller's
                    // default rather than false.
                    return Default;
            }
        }

        public void WriteBool(string Section, string Key, bool Value)
        {
            WritePrivateProfileString(Section, Key, (Value == true ? "True" : "False"), iniFilePath);
        }

        // Hex strings are passed with leading &H, so need to parse as hex
        public int ReadInt(string Section, string Key, int Default, bool Init)
        {
            string S = ReadString(Section, Key, Default.ToString(CultureInfo.InvariantCulture), Init);

            // The length must be above 2 so a prefix is followed by at least one digit; a bare
            // "0x" falls to the decimal parse, fails, and returns Default.
            if (S.Length > 2)
            {
                string StrID = S.Substring(0, 2).ToUpper();
                if (StrID == "&H" || StrID == "0X")
                {
                    int val;
                    // AllowHexSpecifier reads the digits as a two's-complement bit pattern, e.g.
                    // "&HFFFFFFFF" gives -1 and "0x1F" gives 31; bad digits return Default.
                    return int.TryParse(S.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out val) ? val : Default;
                }
            }
            // Try to parse as decimal
            if (int.TryParse(S, System.Globalization.NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int DEC_Value))
            {
                return DEC_Value;
            }

            // Default if parsing fails
            return Default;
        }

        public void WriteInt(string Section, string Key, int Value)
        {
            WriteString(Section, Key, Value.ToString(CultureInfo.InvariantCulture));
        }

        public int ReadIntHex(string Section, string Key, int Default, bool Init)
        {
            // Parses exactly like ReadInt; the only difference is that the default, and so any
            // value seeded by Init, is written as eight-digit hex, e.g. 255 becomes "0x000000FF".
            string S = ReadString(Section, Key, IntHexStr(Default), Init);

            if (S.Length > 2)
            {
                string StrID = S.Substring(0, 2).ToUpper();
                if (StrID == "&H" || StrID == "0X")
                {
                    int val;
                    return int.TryParse(S.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out val) ? val : Default;
                }
            }
            // Try to parse as decimal
            if (int.TryParse(S, System.Globalization.NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int DEC_Value))
            {
                return DEC_Value;
            }

            // Default if parsing fails
            return Default;
        }

        // Store hex with leading 0x
        public void WriteIntHex(string Section, string Key, int Value)
        {
            WriteString(Section, Key, IntHexStr(Value));
        }

        // Read int64, hex with leading &H or 0x, otherwise decimal
        public long ReadLong(string Section, string Key, long Default, bool Init)
        {
            string S = ReadString(Section, Key, Default.ToString(CultureInfo.InvariantCulture), Init);

            if (S.Length > 2)
            {
                string StrID = S.Substring(0, 2).ToUpper();
                if (StrID == "&H" || StrID == "0X")
                {
                    // Same prefix rules as ReadInt but over 64 bits, so "0xFFFFFFFFFFFFFFFF" gives
                    // -1.
                    return long.TryParse(S.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long val) ? val : Default;
                }
            }

            // Parse as decimal
            return long.TryParse(S, System.Globalization.NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long DEC_Value) ? DEC_Value : Default;
        }

        // Write int64 as decimal
        public void WriteLong(string Section, string Key, long Value)
        {
            WriteString(Section, Key, Value.ToString(CultureInfo.InvariantCulture));
        }

        // Read double using invariant culture
        public double ReadDouble(string Section, string Key, double Default, bool Init)
        {
            string S = ReadString(Section, Key, Default.ToString(CultureInfo.InvariantCulture), Init);

            // Accepts signs, a '.' decimal point, exponents, surrounding whitespace and ','
            // thousands separators, e.g. "1,234.5e1" gives 12345.
            if (double.TryParse(S, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result))
            {
                return result;
            }
            return Default;
        }
        // Write double representation to INI file
        public void WriteDouble(string Section, string Key, double Value)
        {
            WriteString(Section, Key, Value.ToString(CultureInfo.InvariantCulture));
        }

        public int ReadColour(string Section, string Key, int Default, bool Init, ref string[] ColNames, ref int[] ColValues)
        {
            // If Default is not in the table, the seeded text is its hex form.
            string S = IntHexStr(Default);


            // Find default colour name
            for (int i = ColNames.GetLowerBound(0); i <= ColNames.GetUpperBound(0); i++)
            {
                // ColValues is indexed with ColNames' bounds, so it must be at least as long as
                // ColNames.
                if (Default == ColValues[i])
                {
                    // The first name in table order whose value equals Default is used, so a
                    // seeded key holds a readable name.
                    S = ColNames[i].Trim();
                    break;
                }
            }

            string Temp = ReadString(Section, Key, S, Init).Trim();
            // NumberStyles.None takes plain decimal digits only, so "-1" or " 255" skips this
            // branch.
            if (int.TryParse(Temp, NumberStyles.None, CultureInfo.InvariantCulture, out int COL_Value))
            {
                return COL_Value;
            }
            else if (Temp.Length > 2
                && (Temp.StartsWith("0X", StringComparison.OrdinalIgnoreCase) || Temp.StartsWith("&H", StringComparison.OrdinalIgnoreCase))
                && int.TryParse(Temp.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out COL_Value))
            {
                return COL_Value;
            }
            else
            {
                // Whatever is neither a number nor hex is treated as a colour name; an unknown
                // name gives Default.
                return ColourFromName(ref ColNames, ref ColValues, Temp, Default);
            }
        }

        public void WriteColour(string SectName, string KeyName, int NewValue, ref string[] ColNames, ref int[] ColValues)
        {
            // The value is stored as its table name when listed, otherwise as six-digit hex, and
            // ReadColour accepts both forms.
            WriteString(SectName, KeyName, NameFromColour(ref ColNames, ref ColValues, NewValue));
        }

        private string IntHexStr(int ALong)
        {
            // Always eight hex digits, so negative values show their full bit pattern, e.g. -1
            // gives "0xFFFFFFFF".
            return $"0x{ALong:X8}";
        }

        public void SetDefaultColourNames(out string[] ColNames, out int[] ColVals)
        {
            // Both arrays are created fresh with 25 entries, and name i pairs with value i;
            // ColourFromName and NameFromColour both rely on this pairing.
            ColNames = new string[25];
            ColVals = new int[25];

            ColNames[0] = "Black";
            ColVals[0] = vbBlack;
            ColNames[1] = "White";
            ColVals[1] = vbWhite;
            ColNames[2] = "Red";
            ColVals[2] = vbRed;
            ColNames[3] = "Blue";
            ColVals[3] = vbBlue;
            ColNames[4] = "Green";
            ColVals[4] = vbGreen;
            ColNames[5] = "Cyan";
            ColVals[5] = vbCyan;
            ColNames[6] = "Magenta";
            ColVals[6] = vbMagenta;
            ColNames[7] = "Yellow";
            ColVals[7] = vbYellow;

            ColNames[8] = "Grey";
            ColVals[8] = iniGrey;
            ColNames[9] = "Light Red";
            ColVals[9] = iniLightRed;
            ColNames[10] = "Light Blue";
            ColVals[10] = iniLightBlue;
            ColNames[11] = "Light Green";
            ColVals[11] = iniLightGreen;
            ColNames[12] = "Light Cyan";
            ColVals[12] = iniLightCyan;
            ColNames[13] = "Light Magenta";
            ColVals[13] = iniLightMagenta;
            ColNames[14] = "Light Yellow";
            ColVals[14] = iniLightYellow;
            ColNames[15] = "Light Grey";
            ColVals[15] = iniLightGrey;
            ColNames[16] = "Dark Red";
            ColVals[16] = iniDarkRed;
            ColNames[17] = "Dark Blue";
            ColVals[17] = iniDarkBlue;
            ColNames[18] = "Dark Green";
            ColVals[18] = iniDarkGreen;
            ColNames[19] = "Dark Cyan";
            ColVals[19] = iniDarkCyan;
            ColNames[20] = "Dark Magenta";
            ColVals[20] = iniDarkMagenta;
            ColNames[21] = "Dark Yellow";
            ColVals[21] = iniDarkYellow;
            ColNames[22] = "Dark Grey";
            ColVals[22] = iniDarkGrey;
            ColNames[23] = "Orange";
            ColVals[23] = iniOrange;
            ColNames[24] = "Brown";
            ColVals[24] = iniBrown;
        }

        // Looks up the name in a list of defined colours, gets COLORREF (0x00ff00ff)
        public int ColourFromName(ref string[] ColNames, ref int[] ColValues, string FindName, int Default)
        {
            // Only the searched name is trimmed and uppercased; inner spaces are kept.
            FindName = FindName.Trim().ToUpper();
            for (int i = ColNames.GetLowerBound(0); i <= ColNames.GetUpperBound(0); i++)
            {
                string S = ColNames[i].Trim().ToUpper();
                if (FindName == S) { return ColValues[i]; }
                else
                {
                    // Removing spaces from the table name lets "LightRed" match "Light Red";
                    // spaces are never removed from FindName, so "Light  Red" with two spaces
                    // matches nothing.
                    S = S.Replace(" ", "");
                    if (FindName == S) { return ColValues[i]; }
                }
            }
            return Default;
        }

        // Converts Value (0x00ff00ff) to name
        // If FindCol is in the list get the name else return hex
        public string NameFromColour(ref string[] ColNames, ref int[] ColValues, int FindCol)
        {
            for (int i = ColNames.GetLowerBound(0); i <= ColNames.GetUpperBound(0); i++)
            {
                // The first match in table order wins, so when two names share a value the earlier
                // one is written.
                if (ColValues[i] == FindCol)
                {
                    return ColNames[i];
                }
            }
            // sample 00 c0 ff
            return $"0x{FindCol:X6}";
        }

        /// <summary>
        /// Set once in the constructor; every call works against this one file.
        /// </summary>
        private readonly string iniFilePath;

        /// <summary>
        /// Size of each read buffer, in bytes or characters depending on the overload; the API cuts
        /// longer results short to fit.
        /// </summary>
        private const int maxReadLen = 65535;

        // Colours
        private const int darkenMask = 8421504;
        private const int lightenMask = 8421504;

        /// <summary>
        /// Colour values keep red in the low byte and blue in the high byte, as the hex comments
        /// show.
        /// </summary>
        public const int vbRed = 255;      // 0x000000ff
        public const int vbGreen = 65280; // 0x0000ff00
        public const int vbBlue = 16711680;  // 0x00ff0000
        public const int vbCyan = 16776960;  // 0x00ffff00
        public const int vbMagenta = 16711935; // 0x00ff00ff
        public const int vbYellow = 65535;   // 0x0000ffff
        public const int vbBlack = 0;
        public const int vbWhite = 16777215;// 0x00ffffff

        public const int iniLightRed = 8421631;
        public const int iniLightBlue = 16744576;
        public const int iniLightGreen = 8454016;
        public const int iniLightCyan = 16777088;
        public const int iniLightMagenta = 16744703;
        public const int iniLightYellow = 8454143;
        public const int iniDarkRed = 128;
        public const int iniDarkBlue = 8388608;
        public const int iniDarkGreen = 32768;
        public const int iniDarkCyan = 8421376;
        public const int iniDarkMagenta = 8388736;
        public const int iniDarkYellow = 32896;
        public const int iniGrey = 8421504;
        public const int iniLightGrey = 12632256;
        public const int iniDarkGrey = 4210752;
        public const int iniGreenyRed = 33023;
        public const int iniGreenyBlue = 16744448;
        public const int iniBlueyRed = 8388863;
        public const int iniBlueyGreen = 8453888;
        public const int iniReddyBlue = 16711808;
        public const int iniReddyGreen = 65408;
        /// <summary>
        /// Has the same value as iniGreenyRed; only iniOrange is in the default table, so
        /// NameFromColour writes "Orange" for it.
        /// </summary>
        public const int iniOrange = 33023;
        public const int iniPinkyPurple = 12615935;
        public const int iniBrown = 16512;
    }
}
