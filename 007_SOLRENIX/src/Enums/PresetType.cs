/*
 * Preset kinds, numbered from 1 to 3.
 */
namespace SOLRENIX.Enums
{
    public enum PresetType
    {
        /// <summary>
        /// No member is 0, so default(PresetType) matches no preset kind.
        /// </summary>
        Dollar = 1, Volume, Fillup
    }

}
