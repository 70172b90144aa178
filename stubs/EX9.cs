// Stand-in for the host SDK's texture resources (VVVV.PluginInterfaces.V2.EX9), which can't be had
// here: a node hands these to the renderer, which asks for the texture of each device.
using System;
using System.Collections.Generic;
using SlimDX.Direct3D9;

namespace VVVV.PluginInterfaces.V2.EX9
{
	public abstract class TextureResource : IDisposable
	{
		protected readonly Dictionary<Device, Texture> Textures = new Dictionary<Device, Texture>();

		// While set, the renderer fills the texture again each time it asks for it.
		public bool NeedsUpdate { get; set; }

		public static TextureResource<TMetadata> Create<TMetadata>(TMetadata metadata, Func<TMetadata, Device, Texture> createTexture, Action<TMetadata, Texture> updateTexture)
		{
			return new TextureResource<TMetadata>(metadata, createTexture, updateTexture);
		}

		// The renderer's call: creates and fills the texture when the device has none yet, or fills it again while NeedsUpdate is set.
		public abstract void UpdateResource(Device device);

		public Texture this[Device device]
		{
			get { return Textures[device]; }
		}

		public void Dispose()
		{
			Textures.Clear();
		}
	}

	public class TextureResource<TMetadata> : TextureResource
	{
		readonly Func<TMetadata, Device, Texture> FCreateTexture;
		readonly Action<TMetadata, Texture> FUpdateTexture;

		public TextureResource(TMetadata metadata, Func<TMetadata, Device, Texture> createTexture, Action<TMetadata, Texture> updateTexture)
		{
			Metadata = metadata;
			FCreateTexture = createTexture;
			FUpdateTexture = updateTexture;
		}

		public TMetadata Metadata { get; private set; }

		public override void UpdateResource(Device device)
		{
			Texture texture;
			bool created = !Textures.TryGetValue(device, out texture);
			if (created)
				Textures[device] = texture = FCreateTexture(Metadata, device);
			if (created || NeedsUpdate)
				FUpdateTexture(Metadata, texture);
		}
	}
}
