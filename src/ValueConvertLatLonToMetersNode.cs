/*
 * Converts each latitude/longitude pair to spherical Mercator meters. Evaluate sizes the output to
 * SpreadMax and fills each slice through the static converter.
 */
#region usings
using System;
using System.ComponentModel.Composition;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VColor;
using VVVV.Utils.VMath;
using VVVV.Core.Logging;
#endregion usings

namespace VVVV.Nodes
{
	#region PluginInfo
	[PluginInfo(Name = "ConvertLatLonToMeters", Category = "Value", Help = "Basic template with one value in/out", Tags = "")]
	#endregion PluginInfo
	public class ValueConvertLatLonToMetersNode : IPluginEvaluate
	{
		[Input("Input", DefaultValue = 1.0)]
		ISpread<Vector2D> FInput;
				
		[Output("Output")]
		ISpread<Vector2D> FOutput;
		
		[Import()]
		ILogger FLogger;

        //Static Class Variables
        static double originShift = 2 * Math.PI * 6378137 / 2.0; //20037508.342789244

		//called when data for any output pin is requested
		public void Evaluate(int SpreadMax)
        {
            FOutput.SliceCount = SpreadMax;

            for (int i = 0; i < SpreadMax; i++)
            {
                // Input x is taken as latitude and y as longitude, while output x is easting and y
                // northing.
                FOutput[i] = ConvertLatLonToMeters(FInput[i].x, FInput[i].y);
            }
        }

        public static Vector2D ConvertLatLonToMeters( double lat, double lon )
        {
            double mx, my;
            // Longitude 180 gives originShift, about 20037508 meters.
            mx = lon * originShift / 180;
            // Latitude 0 gives log(tan 45°) = 0, so northing is 0; near ±90 it grows without
            // bound.
            my = Math.Log(Math.Tan((90 + lat) * Math.PI / 360)) / (Math.PI / 180);

            my = my * originShift / 180;

            return new Vector2D(mx, my); 
        }
	}
}
