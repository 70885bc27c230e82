/*
 * Lists the barcode symbologies, with explicit codes so reordering members keeps each number.
 */
namespace SOLRENIX.Enums
{
    public enum BarcodeType
    {
        /// <summary>
        /// UNKNOWN is 0, so a default or unset value reads as UNKNOWN.
        /// </summary>
        UNKNOWN = 0,
        CodaBar = 1,
        Code128 = 2,
        Code39 = 3,
        Code93 = 4,
        EAN_8 = 5,
        EAN_8S = 6,
        EAN_13 = 7,
        EAN_13S = 8,
        EAN_128 = 9,
        ITF = 10,
        JAN_8 = 11,
        JAN_13 = 12,
        OCRa = 13,
        OCRb = 14,
        TF = 15,
        UPC_A = 16,
        UPC_AS = 17,
        UPC_D1 = 18,
        UPC_D2 = 19,
        UPC_D3 = 20,
        UPC_D4 = 21,
        UPC_D5 = 22,
        UPC_E = 23,
        UPC_ES = 24,
        Code128A = 25,
        Code128B = 26,
        Code128C = 27,
        InterLeaved2_5 = 28,
    }
}
