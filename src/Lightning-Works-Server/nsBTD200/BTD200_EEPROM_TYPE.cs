namespace nsBTD200
{
    // Type of the value carried by an EEPROM reply
    public enum BTD200_EEPROM_TYPE
    {
        EEPROM_TYPE_BYTE = 1,
        EEPROM_TYPE_USHORT = 2,
        EEPROM_TYPE_SHORT = 3,
        EEPROM_TYPE_UINT = 4,
        EEPROM_TYPE_INT = 5,
        EEPROM_TYPE_FLOAT = 6
    }
}
