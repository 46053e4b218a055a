using System.Collections;
using ScriptPortal.Vegas;

namespace VegasScripts
{
	public partial class Fcp7Exporter
	{
		/// <summary>
		/// Star wipe becomes Star Iris: centre, border and an inward direction carried over like
		/// the other iris wipes.
		/// </summary>
		private void ExportSonyStarWipeParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			effect["name"] = effect["id"] = "Star Iris";
			switch (effectParam.Name) {
			case "Center":
				ExportCenterParam ((OFXDouble2DParameter)effectParam, param);
				break;
			case "BorderSize":
				ExportBorderSizeParam ((OFXDoubleParameter)effectParam, param);
				break;
			case "BorderColor":
				ExportBorderColorParam ((OFXRGBParameter)effectParam, param);
				break;
			case "Direction":
				if (((OFXChoiceParameter)effectParam).Value.Name == "In") {
					effect["reverse"] = "TRUE";
				}
				break;
			}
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
