// Plain stand-in of the host's scripting API: effects and their OFX parameters, held as plain
// values (no effect is rendered).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ScriptPortal.Vegas
{
    public class PlugInNode
    {
        public PlugInNode(string name) { Name = name; }
        public string Name { get; }
    }

    public class Effect
    {
        public Effect(PlugInNode plugIn)
        {
            Description = plugIn.Name;
        }

        public string Description { get; set; }
    }

    /// <summary>The effects applied to a track, event, media or bus (none in this stand-in).</summary>
    public class Effects
    {
        private readonly List<Effect> list = new List<Effect>();
        /// <summary>
        /// Nothing in this stub ever adds to the list, so Count is always zero and the collection
        /// cannot be enumerated; in the host, effects can be listed with foreach and added with
        /// AddEffect.
        /// </summary>
        public int Count { get { return list.Count; } }
    }

    public class OFXEffect
    {
        private readonly List<OFXParameter> parameters = new List<OFXParameter>();
        public OFXEffect(params OFXParameter[] parameters) { this.parameters.AddRange(parameters); }
        public OFXParameter this[string name] { get { return parameters.FirstOrDefault(p => p.Name == name); } }
    }

    public abstract class OFXParameter
    {
        protected OFXParameter(string name) { Name = name; }
        public string Name { get; }
    }

    public class OFXDoubleParameter : OFXParameter
    {
        public OFXDoubleParameter(string name, double value, double max) : base(name) { Value = value; Max = max; }
        public double Value { get; set; }
        public double Max { get; }
    }

    public struct OFXDouble2D
    {
        public double X;
        public double Y;
    }

    public class OFXDouble2DParameter : OFXParameter
    {
        public OFXDouble2DParameter(string name, OFXDouble2D value) : base(name) { Value = value; }
        public OFXDouble2D Value { get; set; }
    }

    public struct OFXColor
    {
        public double R;
        public double G;
        public double B;
        public double A;
    }

    public class OFXRGBParameter : OFXParameter
    {
        public OFXRGBParameter(string name, OFXColor value) : base(name) { Value = value; }
        public OFXColor Value { get; set; }
    }

    public class OFXChoice
    {
        public OFXChoice(int index, string name) { Index = index; Name = name; }
        public int Index { get; }
        public string Name { get; }
    }

    public class OFXChoiceParameter : OFXParameter
    {
        public OFXChoiceParameter(string name, OFXChoice value) : base(name) { Value = value; }
        public OFXChoice Value { get; set; }
    }
}
