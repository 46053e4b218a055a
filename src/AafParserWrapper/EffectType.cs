 
/*
 * Names the effect kinds; the importer maps volume, pan and composite.
 */
namespace AafParserWrapper
{
    public enum EffectType
    {
        EFFECT_VOL,
        EFFECT_PAN,
        EFFECT_COMPOSITE,
        EFFECT_UNKOWN
    };
}
