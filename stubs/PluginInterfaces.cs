// Stand-in for the patching host's plug-in SDK (VVVV.PluginInterfaces), which can't be had here:
// only the members that the nodes and the example host call.
using System;

namespace VVVV.PluginInterfaces.V1
{
}

namespace VVVV.PluginInterfaces.V2
{
	// Names a node class for the host: the host finds nodes by Name.
	[AttributeUsage(AttributeTargets.Class)]
	public class PluginInfoAttribute : Attribute
	{
		public string Name { get; set; }
		public string Category { get; set; }
		public string Help { get; set; }
		public string Tags { get; set; }
	}

	// A pin: a field that the host gives a spread.
	[AttributeUsage(AttributeTargets.Field)]
	public abstract class PinAttribute : Attribute
	{
		protected PinAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public class InputAttribute : PinAttribute
	{
		public InputAttribute(string name) : base(name)
		{
		}

		public double DefaultValue { get; set; }
		public double MinValue { get; set; }
		public bool IsSingle { get; set; }
		public string DefaultString { get; set; }
		public StringType StringType { get; set; }
	}

	public class OutputAttribute : PinAttribute
	{
		public OutputAttribute(string name) : base(name)
		{
		}
	}

	public enum StringType
	{
		String,
		Filename
	}

	public interface IPluginEvaluate
	{
		void Evaluate(int SpreadMax);
	}

	// A list of slices.
	public interface ISpread<T>
	{
		int SliceCount { get; set; }
		T this[int index] { get; set; }
	}

	public interface IDiffSpread<T> : ISpread<T>
	{
		// True in a frame in which the pin's slices changed.
		bool IsChanged { get; }
	}

	public static class SpreadExtensions
	{
		// Keeps the slices it has, disposes those cut off and makes each new slice with create(sliceIndex).
		public static void ResizeAndDispose<T>(this ISpread<T> spread, int sliceCount, Func<int, T> create) where T : IDisposable
		{
			int oldCount = spread.SliceCount;
			for (int i = sliceCount; i < oldCount; i++)
				spread[i].Dispose();
			spread.SliceCount = sliceCount;
			for (int i = oldCount; i < sliceCount; i++)
				spread[i] = create(i);
		}
	}
}
