using System.Collections;
using ScriptPortal.Vegas;

namespace VegasScripts
{
	public partial class Fcp7Exporter
	{
		/// <summary>
		/// Star wipe becomes Star Iris, its parameters carried over as the other iris wipes'.
		/// </summary>
		private void ExportSonyStarWipeParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			effect["name"] = effect["id"] = "Star Iris";
			ExportSonySplitParam (effectParam, param, effect, trackEvent);
		}

		/// <summary>
		/// Squeeze becomes Cross Stretch; only an inward direction is carried over, as reverse.
		/// </summary>
		private void ExportSonySqueezeParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "Direction":
				if (((OFXChoiceParameter)effectParam).Value.Name == "In") {
					effect["reverse"] = "TRUE";
				}
				break;
			}
		}
	}
}
