// Stand-in for the host SDK's utilities (VVVV.Utils and VVVV.Core.Logging), which can't be had
// here: only the members that the nodes call.
using System.Drawing;
using SlimDX.Direct3D9;

namespace VVVV.Utils.VColor
{
}

namespace VVVV.Utils.SystemDrawing
{
}

namespace VVVV.Utils.VMath
{
	public struct Vector2D
	{
		public double x, y;

		public Vector2D(double x, double y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct Vector4D
	{
		public double x, y, z, w;

		public Vector4D(double x, double y, double z, double w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}
	}
}

namespace VVVV.Core.Logging
{
	public enum LogType
	{
		Debug
	}

	public interface ILogger
	{
		void Log(LogType logType, string message);
	}
}

namespace VVVV.Utils.SlimDX
{
	public static class TextureUtils
	{
		public static Texture CreateTexture(Device device, int width, int height)
		{
			return new Texture(width, height);
		}

		// Copies the bitmap's pixels into the texture; texels that the bitmap doesn't cover are cleared.
		public static void CopyBitmapToTexture(Bitmap bitmap, Texture texture)
		{
			for (int y = 0; y < texture.Height; y++)
				for (int x = 0; x < texture.Width; x++)
					texture.Pixels[y * texture.Width + x] = x < bitmap.Width && y < bitmap.Height ? bitmap.GetPixel(x, y).ToArgb() : 0;
		}
	}
}
