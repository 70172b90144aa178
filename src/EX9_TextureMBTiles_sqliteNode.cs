namespace VVVV.Nodes
{
	using System;
	using System.ComponentModel.Composition;    // Needed for MEF used in IPluginEvaluate
	using VVVV.Core.Logging;                    // For Loggers

	using System.Diagnostics;
	using System.Windows;
	using System.Windows.Media.Imaging;

	using System.Windows.Interop;

	using System.Drawing;
	using System.IO;
	using System.Globalization;
	using System.Data.SQLite;


	using VVVV.PluginInterfaces.V1;
	using VVVV.PluginInterfaces.V2;                // Introduces base interfaces like IPluginEvaluate
	using VVVV.PluginInterfaces.V2.EX9;
	using VVVV.Utils.VColor;

	using VVVV.Utils.VMath;

	using VVVV.Utils.SlimDX;       // Helpful methods for CreateTexture
	using VVVV.Utils.SystemDrawing;


	using SlimDX.Direct3D9;

	#region PluginInfo
	[PluginInfo(
		Name = "MBTiles_sqlite",
		Category = "EX9.Texture",
		Help = "Access the images from a mbTiles file",
		Tags = ""
		)]
	#endregion PluginInfo
	public class EX9_TextureMBTiles_sqliteNode : IPluginEvaluate, IPartImportsSatisfiedNotification
	{
		private class Info
		{
			public Info() { }
			/// <summary>
			/// Slice, Tilesize and tile position describe one output bin; TileBM holds the decoded
			/// tile copied into its texture on update.
			/// </summary>
			public int Slice;
			public double WaveCount;
			public Int32 Level;
			public Int32 Col;
			public Int32 Row;
			public Int32 Tilesize;
			public Bitmap TileBM;

		}

		#region fields & pins
#pragma warning disable 0649

		[Input( "Level", DefaultValue = 0, MinValue = 0 )]
		IDiffSpread<Int32> FLevel;
		[Input( "Col", DefaultValue = 0, MinValue = 0 )]
		IDiffSpread<Int32> FCol;
		[Input( "Row", DefaultValue = 0, MinValue = 0 )]
		IDiffSpread<Int32> FRow;

		[Input( "Tilesize", DefaultValue = 256, MinValue = 0, IsSingle = true)]
		IDiffSpread<Int32> FTilesize;

		[Input("MBTiles File", DefaultString = "myTiles.mbtiles", IsSingle = true, StringType= VVVV.PluginInterfaces.V2.StringType.Filename)]

		IDiffSpread<string> FFilename;                  // DiffSpread is automatically instantiated

		[Output("Texture Out")]
		ISpread<TextureResource<Info>> FTextureOut = null;

		[Output( "Bounds" )]
		ISpread<Vector4D> FBoundsOut = null;

		// Import host (applications) logger
		[Import]
		ILogger FLogger;

		#pragma warning restore
		#endregion fields & pins

		//called when all inputs and outputs defined above are assigned from the host
		public void OnImportsSatisfied()
		{
			// The output starts empty; bins are only created in Evaluate, once spreadMax is known.
			this.FTextureOut.SliceCount = 0;
		}

		// Called each frame by vvvv
		public void Evaluate( int spreadMax )
		{




			if (FFilename.IsChanged)
			{
				// With FailIfMissing=True a missing file is not created empty; Open fails instead.
				string cs = string.Format("Data Source={0}; FailIfMissing=True", FFilename[0]);
				using (SQLiteConnection con = new SQLiteConnection( cs ) )
				{
					con.Open();
					SQLiteCommand Metadata = con.CreateCommand();
					// The name is compared in lower case, so 'Bounds' or 'BOUNDS' also match.
					Metadata.CommandText = "SELECT [value] FROM [metadata] WHERE lower([name]) = 'bounds';";
					object res = Metadata.ExecuteScalar();
					string boundsStr = Convert.ToString(res); //no bounds row gives "". For example '-116.1767736,32.5236913,-113.8759511,39.01503109'

					// Convert boundsStr into an array of 4 numbers
					string[] boundsStrings = boundsStr.Split( ',' );
					FLogger.Log( LogType.Debug, "Bounds: " + boundsStr );
					if (boundsStrings.Length != 4)
					{
						FLogger.Log( LogType.Debug, string.Format( "The MBTiles cache file {0} has invalid bounds in the metadata.", FFilename[0] ) );
					}

					// The array has at least 4 entries, so bounds text with fewer parts leaves the
					// missing ones at 0, as are entries that do not parse.
					double[] bounds = new double[Math.Max( boundsStrings.Length, 4 )];
					for (int i = 0; i < boundsStrings.Length; i++)
					{
						double x;
						// The invariant culture makes '.' the decimal separator whatever the
						// system locale, e.g. "-116.1767736" becomes -116.1767736.
						double.TryParse( boundsStrings[i], NumberStyles.Float, CultureInfo.InvariantCulture, out x );
						bounds[i] = x;
					}

					FBoundsOut[0] = new Vector4D(bounds[0], bounds[1], bounds[2], bounds[3]);
				}
			}

			// if input pins have changed
			if (FLevel.IsChanged || FCol.IsChanged || FRow.IsChanged || FTilesize.IsChanged || FFilename.IsChanged)
			{
				string cs = string.Format("Data Source={0}; FailIfMissing=True", FFilename[0]);
				using (SQLiteConnection con = new SQLiteConnection( cs )) 
				{
					con.Open();
					// Resizes and disposes every spread member
					FTextureOut.ResizeAndDispose(spreadMax, CreateTextureResource);

					for (int i = 0; i < spreadMax; i++)
					{
						TextureResource<Info> textureOut = FTextureOut[i];
						Info info = textureOut.Metadata;

						using (SQLiteCommand command = new SQLiteCommand( con )) 
						{
							command.CommandText = "SELECT [tile_data] FROM [tiles] WHERE zoom_level = @zoom AND tile_column = @col AND tile_row = @row";
							command.Parameters.Add( new SQLiteParameter( "zoom", FLevel[i] ) );
							command.Parameters.Add( new SQLiteParameter( "col", FCol[i] ) );
							command.Parameters.Add( new SQLiteParameter( "row", FRow[i] ) );
							// ExecuteScalar gives null when no tile row matches, and the null
							// check below handles that case.
							Byte[] BLOBData = (Byte[])command.ExecuteScalar();
							if (info.TileBM != null) info.TileBM.Dispose();
							if (BLOBData == null)
							{

								FLogger.Log( LogType.Debug, "Tile not found for position " + FLevel[i] + "/" +  FCol[i] + "/" +  FRow[i] );
								// With no tile found, TileBM becomes a blank tile so an earlier tile
								// is not shown at the new position.
								info.TileBM = new Bitmap( Math.Max( FTilesize[i], 1 ), Math.Max( FTilesize[i], 1 ) );
							}
							else {
								FLogger.Log( LogType.Debug, "Tile found for position " + FLevel[i] + "/" + FCol[i] + "/" + FRow[i] );


								BitmapImage md = new BitmapImage();
								md.BeginInit();
								// OnLoad decodes the whole image during EndInit, so the
								// BitmapImage does not depend on the MemoryStream once init
								// completes.
								md.CacheOption = BitmapCacheOption.OnLoad;
								md.UriSource = null;
								md.StreamSource = new MemoryStream( BLOBData );
								md.EndInit();
								info.TileBM = BitmapImage2Bitmap(md);
								
							}
						}

						// A new Tilesize needs a texture of a different size, so the bin is
						// rebuilt and its metadata replaced; the new Info keeps the tile just
						// decoded, and has Level, Col and Row of 0, so a new tile at 0/0/0 is
						// not flagged for update.
						if (info.Tilesize != FTilesize[i])
						{
							textureOut.Dispose();
							textureOut = CreateTextureResource(i);
							textureOut.Metadata.TileBM = info.TileBM;
							info = textureOut.Metadata;

						}
						// Level, Col and Row are recorded only when they differ from the stored
						// values, so the texture is re-uploaded only for bins whose tile position
						// moved or whose file changed; other bins keep their texture with
						// NeedsUpdate false.
						if (FFilename.IsChanged || info.Level != FLevel[i] || info.Col != FCol[i] || info.Row != FRow[i])
						{
							info.Level = FLevel[i];
							info.Col = FCol[i];
							info.Row = FRow[i];

							textureOut.NeedsUpdate = true;

						}
						else
						{
							textureOut.NeedsUpdate = false;
						}
						// The rebuilt resource has to be written back into the spread, or the
						// output would keep referring to the disposed one.
						FTextureOut[i] = textureOut;
					}
				}
			}

		}

		private Bitmap BitmapImage2Bitmap(BitmapImage bitmapImage)
		{
			using (MemoryStream outStream = new MemoryStream())
			{
				BitmapEncoder enc = new BmpBitmapEncoder();
				enc.Frames.Add( BitmapFrame.Create( bitmapImage ) );
				enc.Save( outStream );
				// Re-encoding as BMP turns the WPF image into a System.Drawing.Bitmap that
				// CopyBitmapToTexture can read.
				using (Bitmap bitmap = new System.Drawing.Bitmap( outStream ))
				{
					// The copy keeps the returned Bitmap usable after outStream is disposed, since a
					// Bitmap built from a stream needs that stream to stay open.
					return new Bitmap( bitmap );
				}
			}
		}


		public Image getImage( MemoryStream MemoryStream )
		{
			return Image.FromStream( MemoryStream );
		}



		/// <summary>
		/// Creates a Texture info for one new TextureResource bin
		/// </summary>
		/// <param name="slice">The slice index of the new texture bin.</param>
		/// <returns>A TextureResource bin.</returns>
		private TextureResource<Info> CreateTextureResource(int slice)
		{
			var info = new Info();
			info.Slice = slice;
			// Tilesize is kept here so Evaluate can tell when the pin value differs from the size
			// this texture was made with.
			info.Tilesize = FTilesize[slice];

			// Pass over the above created info and the texture factory methods to the generic CreateTexture method.
			return TextureResource.Create(info, CreateTexture, UpdateTexture);
		}

		/// <summary>
		/// Called when the node requests a texture resource which does not yet exist in the pool.
		/// Creates a SlimDX.Direct3D9.Texture for the new resource according to the provided texture metadata.
		/// </summary>
		/// <param name="info">Texture metadata specifying the properies of the requested texture resource.</param>
		/// <param name="device">The current rendering device.</param>
		/// <returns>A new texture to be used in the texture resource.</returns>
		private Texture CreateTexture(Info info, Device device)
		{
			//create the texture
			FLogger.Log( LogType.Debug, "Creating new texture at slice: " + info.Slice);
			// A Tilesize of 0 is allowed by the pin, so the size is clamped to at least 1 pixel to
			// avoid creating an empty texture.
			return TextureUtils.CreateTexture( device, Math.Max( info.Tilesize, 1 ), Math.Max( info.Tilesize, 1 ) );
		}

		/// <summary>
		/// Called when the node requests a texture resource which needs to be updated with new data.
		/// </summary>
		/// <param name="info">Texture metadata specifying the properies of the requested texture resource.</param>
		/// <param name="texture">Texture to be updated.</param>
		private void UpdateTexture(Info info, Texture texture)
		{
			TextureUtils.CopyBitmapToTexture( info.TileBM, texture );
		}
	}
}
