// Plain stand-in for the renderer (SlimDX.Direct3D9), which can't be had here: a device is only a
// key for its textures, and a texture holds its width, height and ARGB pixels.
namespace SlimDX.Direct3D9
{
	public class Device
	{
	}

	public class Texture
	{
		public Texture(int width, int height)
		{
			Width = width;
			Height = height;
			Pixels = new int[width * height];
		}

		public int Width { get; private set; }
		public int Height { get; private set; }
		public int[] Pixels { get; private set; }
	}
}
