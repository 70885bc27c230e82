/*
 * Names a five-digit and a six-digit mode, valued 0 and 1.
 */
namespace SOLRENIX.Enums;

public enum DigitMode
{
        DIGIT_MODE_5,
        DIGIT_MODE_6,
}; 
