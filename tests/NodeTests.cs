/*
 * Runs the map conversion nodes through Host.Run, where ";" separates input slices and "," a
 * slice's two values, and checks the output slices; pixel-to-tile and getImage are called
 * directly.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using VVVV.Nodes;
using VVVV.Utils.VMath;
using Xunit;

public class NodeTests
{
	const double OriginShift = 20037508.342789244;

	[Fact]
	public void LatLonToMeters_ReadsEachSliceAsLatitudeThenLongitude()
	{
		var output = Host.Run("ConvertLatLonToMeters", "Input=52.52,13.405;-33.86,151.21")["Output"];
		var berlin = (Vector2D)output[0];
		Assert.Equal(1492237.77408383, berlin.x, 6);
		Assert.Equal(6894699.80128243, berlin.y, 6);
		var sydney = (Vector2D)output[1];
		Assert.Equal(16832620.2028509, sydney.x, 5);
		Assert.Equal(-4010018.90227319, sydney.y, 5);
	}

	[Fact]
	public void MetersToTile_GivesColumnAndRow()
	{
		// Zoom and Tilesize have one slice, which serves every Input slice.
		var tile = (Vector2D)Host.Run("ConvertMetersToTile", "Input=0,0;1000,-1000", "Zoom=2", "Tilesize=256")["Output"][1];
		// At zoom 2 the map is four tiles across, so a point just below and right of the centre is
		// column 2, row 1, with rows counted from the bottom.
		Assert.Equal(2, tile.x);
		Assert.Equal(1, tile.y);
	}

	// A pixel exactly on a tile border belongs to the lower tile; the map's edge is tile -1.
	[Theory]
	[InlineData(512, 1)]
	[InlineData(513, 2)]
	[InlineData(0, -1)]
	public void PixelsToTile_BorderBelongsToTheLowerTile(double pixels, int tile)
	{
		// Expected tiles are pixels over 256 rounded up, minus one: 512 gives 1, 513 gives 2.
		Assert.Equal(tile, ValueConvertMetersToTileNode.ConvertPixelsToTile(pixels, pixels, 256).x);
	}

	[Fact]
	public void PixelsToMeters_MapsPixelsToMeters()
	{
		var output = Host.Run("PixelsToMeters", "Input=256,256;0,512", "Zoom=1", "Tilesize=256")["Output"];
		var centre = (Vector2D)output[0];
		Assert.Equal(0, centre.x, 6);
		Assert.Equal(0, centre.y, 6);
		var corner = (Vector2D)output[1];
		// Zoom 1 gives a 512-pixel map, so pixel 0,512 is the top-left corner.
		Assert.Equal(-OriginShift, corner.x, 6);
		Assert.Equal(OriginShift, corner.y, 6);
	}

	[Fact]
	public void GetImage_ReadsImageBytes()
	{
		using (var png = new MemoryStream())
		{
			new Bitmap(3, 2).Save(png, ImageFormat.Png);
			// Rewinding after Save lets getImage read the PNG from its first byte.
			png.Position = 0;
			var image = new EX9_TextureMBTiles_sqliteNode().getImage(png);
			Assert.Equal(3, image.Width);
			Assert.Equal(2, image.Height);
		}
	}
}
