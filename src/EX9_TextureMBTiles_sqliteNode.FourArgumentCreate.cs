using System;
using System.ComponentModel.Composition;
using System.Linq;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.PluginInterfaces.V2.EX9;
using VVVV.Utils.VColor;
using VVVV.Utils.VMath;
using VVVV.Utils.VImage;
using VVVV.Utils.SlimDX;
using VVVV.Core.Logging;

// Image Handling
using SlimDX.Direct3D9;
using System.IO;

using System.Drawing;
using System.Windows;
using System.Windows.Media.Imaging;

using System.Data.SQLite;

namespace VVVV.Nodes
{
	#region PluginInfo
	[PluginInfo(Name = "MBTiles_sqlite",
	            Category = "EX9.Texture",
	            Help = "Access the images from a mbTiles file",
	            Tags = "")]
	#endregion PluginInfo
	public class EX9_TextureMBTiles_sqliteNode : IPluginEvaluate, IPartImportsSatisfiedNotification
	{
		#region Fields
		
		#pragma warning disable 0649
		[Input("Level", DefaultValue = 0, MinValue = 0)]
		IDiffSpread<Int32> FLevel;
		
		[Input("Col", DefaultValue = 0, MinValue = 0)]
		IDiffSpread<Int32> FCol;
		
		[Input("Row", DefaultValue = 0, MinValue = 0)]
		IDiffSpread<Int32> FRow;
		
		[Input("Tilesize", DefaultValue = 256, IsSingle = true, MinValue = 0)]
		IDiffSpread<Int32> FTilesize;
		
		[Input("MBTiles File", StringType=StringType.Filename, IsSingle = true, DefaultString = "myTiles.mbtiles")]
		IDiffSpread<String> FFilename;

				
		[Output("Texture Out")]
		ISpread<TextureResource<Info>> FTextureOut;
		
		[Output("Bounds")]
		ISpread<Vector4D> FBoundsOut;

		[Import()]
		ILogger FLogger;


		#pragma warning restore

		#endregion fields & pins

		private class Info
		{
			public int Slice;
			public double WaveCount;
			public int Level;
			public int Col;
			public int Row;
			public int Tilesize;
			public Bitmap TileBM;
		}
	
		public void OnImportsSatisfied()
		{
			// Starting at zero slices means the first Evaluate creates every resource through
			// ResizeAndDispose.
			this.FTextureOut.SliceCount = 0;
		}
		
		public void Evaluate(int spreadMax)
		{
			if (FFilename.IsChanged)
			{
				// FailIfMissing=True means a wrong path fails to open instead of creating a new
				// empty database.
				var ConnectionString = string.Format("Data Source={0}; FailIfMissing=True", FFilename[0]);
				using (var c = new SQLiteConnection(ConnectionString))
				{
					c.Open();
					var command = c.CreateCommand();
					command.CommandText = "SELECT [value] FROM [metadata] WHERE lower([name]) = 'bounds';";
					var BoundsData = command.ExecuteScalar();
					// The bounds value is split on commas into four numbers. If the bounds row is
					// missing, ExecuteScalar returns null, which Convert.ToString turns into "".
					var SplitBoundsData = Convert.ToString(BoundsData).Split(',');
					FLogger.Log(LogType.Debug, "Bounds: " + BoundsData);
					if (SplitBoundsData.Length != 4)
					{
						FLogger.Log(LogType.Debug, string.Format("The MBTiles cache file {0} has invalid bounds in the metadata.", FFilename[0]));
					}
						// This runs even when the length check fails. With fewer than four parts,
						// the missing ones stay 0. Extra parts are ignored.
						double[] BoundsToCopy = new double[Math.Max(SplitBoundsData.Length, 4)];
						for (int i = 0; i < SplitBoundsData.Length; i++)
						{
							double val;
							// Parsing uses the invariant culture, so the decimal separator is
							// always '.'. Float accepts a leading sign, so "-180.0" is -180.
							Double.TryParse(SplitBoundsData[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val);
							BoundsToCopy[i] = val;
						}
					FBoundsOut[0] = new Vector4D(BoundsToCopy[0],BoundsToCopy[1],BoundsToCopy[2],BoundsToCopy[3]);
				}
			}
			
			if (FLevel.IsChanged || FCol.IsChanged || FRow.IsChanged || FTilesize.IsChanged || FFilename.IsChanged)
			{
				var ConnectionString = string.Format("Data Source={0}; FailIfMissing=True", FFilename[0]);
				var connection = new SQLiteConnection(ConnectionString);
				connection.Open();
				//update the number of instances based on overall slice count
				FTextureOut.ResizeAndDispose(spreadMax, CreateTextureResource);
				for (int i = 0; i < spreadMax; i++)
				{
					var resource = FTextureOut[i];
					var info = resource.Metadata;
					// get the associated bitmap
					using (var command = new SQLiteCommand(connection))
					{
						command.CommandText = "SELECT [tile_data] FROM [tiles] WHERE zoom_level = @zoom AND tile_column = @col AND tile_row = @row";
						command.Parameters.Add(new SQLiteParameter("zoom", FLevel[i]));
						command.Parameters.Add(new SQLiteParameter("col", FCol[i]));
						command.Parameters.Add(new SQLiteParameter("row", FRow[i]));
						var tileData = (byte[]) command.ExecuteScalar();
						if (info.TileBM != null) info.TileBM.Dispose();
						if (tileData == null) 
						{
							FLogger.Log(LogType.Debug, "Tile not found for position " + FLevel[i] + "/" + FCol[i] + "/" + FRow[i]);
							// a blank tile, so an earlier tile is not shown at the new position
							info.TileBM = new Bitmap(Math.Max(FTilesize[i], 1), Math.Max(FTilesize[i], 1));
						} else {
							FLogger.Log(LogType.Debug, "Tile found for position " + FLevel[i] + "/" + FCol[i] + "/" + FRow[i]);
							BitmapImage bi = new BitmapImage();
							bi.BeginInit();
							// OnLoad decodes the whole image during EndInit, so the MemoryStream
							// is not needed after that.
							bi.CacheOption = BitmapCacheOption.OnLoad;
							bi.UriSource = null;
							bi.StreamSource = new MemoryStream(tileData);
							bi.EndInit();
							info.TileBM = BitmapImage2Bitmap(bi);
						}
					}
					
					// create (or update) the associated texture
					if (info.Tilesize != FTilesize[i])
					{
						resource.Dispose();
						resource = CreateTextureResource(i);
						resource.Metadata.TileBM = info.TileBM;
						info = resource.Metadata;
					}
					
					// check if texture needs an update: a new position or a new file
					if (FFilename.IsChanged || info.Level != FLevel[i] || info.Col != FCol[i] || info.Row != FRow[i])
					{
						info.Level = FLevel[i];
						info.Col = FCol[i];
						info.Row = FRow[i];
						resource.NeedsUpdate = true;
					}
					else
						resource.NeedsUpdate = false;

					FTextureOut[i] = resource;
				}
				connection.Dispose();
			}
		}

		/// <summary>
		/// The image is re-encoded as BMP into a stream that is then disposed. The copy made by new
		/// Bitmap(bitmap) detaches the result from that stream, because a GDI+ Bitmap needs its
		/// source stream for its whole lifetime.
		/// </summary>
		private Bitmap BitmapImage2Bitmap(BitmapImage bitmapImage)
		{
			using(MemoryStream outStream = new MemoryStream()) {
			    BitmapEncoder enc = new BmpBitmapEncoder();
			    enc.Frames.Add(BitmapFrame.Create(bitmapImage));
			    enc.Save(outStream);
			    using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(outStream))
			        return new System.Drawing.Bitmap(bitmap);
			}
		}
		
		//converts a byte stream to an Image
		public System.Drawing.Image getImage(MemoryStream MemoryStream)
		{
			return System.Drawing.Image.FromStream(MemoryStream);
		}

		
		// Creates a New Texture at the Slice's position
		TextureResource<Info> CreateTextureResource(int slice)
		{
			// The texture size is fixed at creation time from this slice's Tilesize. A later
			// change needs a new resource.
			var info = new Info
			{
				Slice = slice,
				Tilesize = FTilesize[slice]
			};
			
			return TextureResource.Create(info,
			                              CreateTexture,
			                              UpdateTexture,
			                              null);
		}
		
		Texture CreateTexture(Info info, Device device)
		{	
			FLogger.Log(LogType.Debug, "Creating new texture at slice: " + info.Slice);
			// A Tilesize of 0 is allowed by the pin, so the size is clamped to at least 1×1.
			return TextureUtils.CreateTexture(device, Math.Max(info.Tilesize, 1), Math.Max(info.Tilesize, 1));
		}
		
		// Updates the Texture
		void UpdateTexture(Info info, Texture texture)
		{
			// fill the texture with image data
			TextureUtils.CopyBitmapToTexture(info.TileBM, texture);	
		}
	}
}
