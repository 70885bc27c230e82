/*
 * Names the two Gilbarco pump kinds, multi-hose and blender, with explicit codes 0x10 and 0x20.
 */
namespace SOLRENIX.Enums;

public enum GilbarcoPumpType
{
        MULTI_HOSE = 0x10,
        BLENDER = 0x20
};
