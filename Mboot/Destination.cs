/*
 * Memory targets, numbered by default 0 flash, 1 RAM, 2 EEPROM.
 */
namespace Mboot
{
    public enum Destination
    {
        DESTINATION_FLASH,
        DESTINATION_RAM,
        DESTINATION_EEPROM
    }
}
