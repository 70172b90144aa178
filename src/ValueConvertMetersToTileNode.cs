/*
 * Converts spreads of Web Mercator meter coordinates into tile indices for a given zoom and tile
 * size. Evaluate passes each slice through ConvertMetersToPixels, which shifts the meters to be
 * non-negative and divides by the zoom's resolution, and then through ConvertPixelsToTile.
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
	[PluginInfo(Name = "ConvertMetersToTile",
	            Category = "Value",
	            Help = "Basic template with one value in/out",
	            Tags = "")]
	#endregion PluginInfo
	public class ValueConvertMetersToTileNode : IPluginEvaluate
	{
		#region fields & pins
		[Input("Input", DefaultValue = 1.0)]
		private ISpread<Vector2D> FInput;
		[Input("Zoom", DefaultValue = 1.0)]
		private ISpread<int> FZoom;
		[Input("Tilesize", DefaultValue = 1.0)]
		private ISpread<int> FTilesize;
		
		[Output("Output")]
		private ISpread<Vector2D> FOutput;

		[Import()]
		private ILogger FLogger;
		#endregion fields & pins
		
		//called when data for any output pin is requested
		public void Evaluate(int SpreadMax)
		{
			// One output slice is produced per slice index up to SpreadMax.
			FOutput.SliceCount = SpreadMax;

			for (int i = 0; i < SpreadMax; i++)
			{
				FOutput[i] = ConvertMetersToTile(FInput[i].x,FInput[i].y,FZoom[i],FTilesize[i]);
			}
		}
		
		/// <summary>
		/// Half the equator length for radius 6378137 m, about 20037508.34 m; adding it maps meters
		/// from [-shift, shift] to [0, 2*shift].
		/// </summary>
		private static double originShift = 2 * Math.PI * 6378137 / 2.0; 

		public static Vector2D ConvertMetersToTile(double x, double y, int zoom, int tileSize = 256)
		{
			Vector2D pixels = ConvertMetersToPixels(x, y, zoom, tileSize);
			return ConvertPixelsToTile(pixels.x, pixels.y, tileSize);
		}
		public static Vector2D ConvertMetersToPixels(double x, double y, int zoom, int tileSize = 256)
		{
			double res = GetResolution(zoom, tileSize);
			
			// Example: x = 0 at zoom 0 with tileSize 256 gives 20037508.34 / 156543.03 = 128 px,
			// the middle of the single tile.
			double px = (x + originShift) / res;
			double py = (y + originShift) / res;
			return new Vector2D(px, py);
		}
		public static double GetResolution(int zoom, int tileSize = 256)
		{
			// Each zoom step halves the meters per pixel; zoom 0 with tileSize 256 gives about
			// 156543.03 m.
			return GetTileResolution(tileSize) / Math.Pow(2, zoom);
		}
		public static double GetTileResolution(int tileSize = 256)
		{
			return (2 * Math.PI * 6378137) / tileSize;
		}
		public static Vector2D ConvertPixelsToTile(double px, double py, int tileSize = 256)
		{
			// Ceiling minus one puts a pixel lying exactly on a tile border into the lower tile,
			// so 256 px at tileSize 256 gives tile 0; 0 px gives tile -1.
			int tx = (int)Math.Ceiling( px / tileSize ) - 1;
			// y is not flipped, so tile rows count upward from the south edge.
			int ty = (int)Math.Ceiling( py / tileSize ) - 1;
			return new Vector2D(tx, ty);
		}
	}
}
