/*
 * A vvvv node that turns pixel positions in a tile pyramid into projected meters. Evaluate pairs
 * each input position with the zoom and tile size at the same slice index and hands them to static
 * helpers, which derive meters per pixel from tile size and then from zoom.
 */
#region usings
using System;
using System.ComponentModel.Composition;

using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VMath;
using VVVV.Core.Logging;
#endregion usings

namespace VVVV.Nodes
{
	#region PluginInfo
	[PluginInfo(Name = "PixelsToMeters",
	            Category = "Value",
	            Help = "Basic template with one value in/out",
	            Tags = "")]
	#endregion PluginInfo
	public class ValuePixelsToMetersNode : IPluginEvaluate
	{
		#region fields & pins
		[Input("Input", DefaultValue = 1)]
		IDiffSpread<Vector2D> FInput;

		[Input("Zoom", DefaultValue = 1)]
		IDiffSpread<int> FZoom;

		[Input("Tilesize", DefaultValue = 1)]
		IDiffSpread<int> FTilesize;

		[Output("Output")]
		ISpread<Vector2D> FOutput;

		[Import()]
		ILogger FLogger;

		#endregion fields & pins

		//called when data for any output pin is requested
		public void Evaluate(int SpreadMax)
		{
			FOutput.SliceCount = SpreadMax;
			for (int i = 0; i < SpreadMax; i++)
			{
				FOutput[i] = ConvertPixelsToMeters(FInput[i].x, FInput[i].y, FZoom[i], FTilesize[i]);
			}
		}






        /// <summary>
        /// Half the equatorial circumference for radius 6378137 m, so pixel 0 maps to minus this
        /// value.
        /// </summary>
        static double originShift = 2 * Math.PI * 6378137 / 2.0; // 20037508.342789244

        /// <summary>Converts pixel coordinates in given zoom level of pyramid to EPSG:3857</summary>
        public static Vector2D ConvertPixelsToMeters(double px, double py, int zoom, int tileSize = 256)
        {
            double res = GetResolution(zoom, tileSize);

            // Example: zoom 0 and tile 256 give res ≈ 156543.03, so px 128 yields 128 × res −
            // originShift = 0, the map centre; y gets the same offset, unflipped.
            double mx = px * res - originShift;
            double my = py * res - originShift;
            return new Vector2D(mx, my);
        }
        /// <summary>Resolution (meters/pixel) for given zoom level (measured at Equator)</summary>
        public static double GetResolution(int zoom, int tileSize = 256)
        {
            // Each zoom step halves meters per pixel; a negative zoom doubles it.
            return GetTileResolution(tileSize) / Math.Pow(2, zoom);
        }
        /// <summary>Resolution (meters/pixel) for given tilesize (measured at Equator)</summary>
        public static double GetTileResolution(int tileSize = 256)
        {
            return (2 * Math.PI * 6378137) / tileSize;
        }
    }






}
