// The example host: does the patching host's part, which can't be had here, for one node and one
// frame, and prints the node's outputs. Usage: Host.exe NODE [PIN=SLICES]...
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SlimDX.Direct3D9;
using VVVV.Core.Logging;
using VVVV.PluginInterfaces.V2;
using VVVV.PluginInterfaces.V2.EX9;

namespace VVVV.Nodes
{
	public static class Host
	{
		// The node classes of the nodes' assembly, by their PluginInfo Name.
		static readonly Dictionary<string, Type> Nodes = typeof(IPluginEvaluate).Assembly.GetTypes()
			.Where(t => t.GetCustomAttribute<PluginInfoAttribute>() != null)
			.ToDictionary(t => t.GetCustomAttribute<PluginInfoAttribute>().Name);

		public static int Main(string[] args)
		{
			var outputs = args.Length > 0 ? Run(args[0], args.Skip(1).ToArray()) : null;
			if (outputs == null)
			{
				Console.Error.WriteLine("usage: Host.exe NODE [PIN=SLICES]...   NODE: " + string.Join(", ", Nodes.Keys));
				return 1;
			}
			var device = new Device();
			foreach (var output in outputs)
				for (int i = 0; i < output.Value.Count; i++)
					Console.WriteLine("{0}[{1}] = {2}", output.Key, i, Format(output.Value[i], device));
			return 0;
		}

		// Gives each pin of the node named nodeName a spread, sets the inputs from "PIN=SLICES" arguments
		// (slices split by ';', a vector's numbers by ','), composes the node and calls Evaluate once.
		// Returns the output spreads by pin name, or null for an unknown node.
		public static IDictionary<string, IList> Run(string nodeName, params string[] pinArgs)
		{
			Type type;
			if (!Nodes.TryGetValue(nodeName, out type))
				return null;
			var node = (IPluginEvaluate)Activator.CreateInstance(type);
			var inputs = new Dictionary<string, IList>();
			var outputs = new Dictionary<string, IList>();
			foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
			{
				var pin = field.GetCustomAttribute<PinAttribute>();
				if (pin == null)
					continue;
				var sliceType = field.FieldType.GetGenericArguments()[0];
				var spread = (IList)Activator.CreateInstance(typeof(Spread<>).MakeGenericType(sliceType));
				// Each pin starts with one slice: an input's default, an output's empty value.
				var input = pin as InputAttribute;
				if (input == null)
					spread.Add(sliceType.IsValueType ? Activator.CreateInstance(sliceType) : null);
				else if (sliceType == typeof(string))
					spread.Add(input.DefaultString);
				else
					spread.Add(ToSlice(sliceType, Enumerable.Repeat(input.DefaultValue, sliceType.IsPrimitive ? 1 : sliceType.GetFields().Length)));
				(input == null ? outputs : inputs)[pin.Name] = spread;
				field.SetValue(node, spread);
			}
			foreach (var pinArg in pinArgs)
			{
				var nameAndSlices = pinArg.Split(new[] { '=' }, 2);
				var spread = inputs[nameAndSlices[0]];
				var sliceType = spread.GetType().GetGenericArguments()[0];
				spread.Clear();
				foreach (var text in nameAndSlices[1].Split(';'))
					spread.Add(sliceType == typeof(string) ? text : ToSlice(sliceType, text.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture))));
			}
			var container = new CompositionContainer();
			container.ComposeExportedValue<ILogger>(new StderrLogger());
			container.SatisfyImportsOnce(node);
			node.Evaluate(inputs.Values.Max(spread => spread.Count));
			return outputs;
		}

		// A number pin's slice from its first number; a vector's from one number a component.
		static object ToSlice(Type sliceType, IEnumerable<double> numbers)
		{
			var values = numbers.Cast<object>().ToArray();
			return sliceType.IsPrimitive ? Convert.ChangeType(values[0], sliceType, CultureInfo.InvariantCulture) : Activator.CreateInstance(sliceType, values);
		}

		// A texture slice is handed the device and shown by its size; a vector by its components.
		static string Format(object slice, Device device)
		{
			var resource = slice as TextureResource;
			if (resource != null)
			{
				resource.UpdateResource(device);
				return resource[device].Width + " x " + resource[device].Height;
			}
			var number = slice as IFormattable;
			if (number != null)
				return number.ToString(null, CultureInfo.InvariantCulture);
			return string.Join(", ", slice.GetType().GetFields().Select(f => Format(f.GetValue(slice), device)));
		}

		// The host's spread: slice indices wrap modulo SliceCount, and every pin counts as changed in
		// the one frame that the host runs.
		class Spread<T> : List<T>, IDiffSpread<T>
		{
			public bool IsChanged
			{
				get { return true; }
			}

			public int SliceCount
			{
				get { return Count; }
				set
				{
					if (value < Count)
						RemoveRange(value, Count - value);
					else
						AddRange(new T[value - Count]);
				}
			}

			T ISpread<T>.this[int index]
			{
				get { return this[index % Count]; }
				set { this[index % Count] = value; }
			}
		}

		class StderrLogger : ILogger
		{
			public void Log(LogType logType, string message)
			{
				Console.Error.WriteLine(logType + ": " + message);
			}
		}
	}
}
