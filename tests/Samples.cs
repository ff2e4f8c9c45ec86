namespace DRANOVIA.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Reflection.Emit;

	public enum Colour { Red = 1, Green = 2 }

	/// <summary>
	/// The class the tests call through the host interface; the test assembly is loaded at Init.
	/// </summary>
	public class Sample
	{
		public int Value { get; set; }
		public string Name { get; } = "none";

		public Sample(int pValue, string pName)
		{
			Value = pValue;
			Name = pName;
		}

		public Sample()
		{
		}

		public bool TryHalf(int a, out int h)
		{
			h = a / 2;
			return a % 2 == 0;
		}

		public static int Twice(int a)
		{
			return a * 2;
		}

		public string kind(int a)
		{
			return "int";
		}

		public string kind(double a)
		{
			return "double";
		}

		public string letter(char c)
		{
			return "char";
		}

		public string letter(char[] s)
		{
			return "chars";
		}

		public Colour paint(Colour c)
		{
			return c;
		}

		public double sum(double[] v)
		{
			return v.Sum();
		}

		public int code(char c)
		{
			return c;
		}
	}

	public static class SavedAssemblies
	{
		/// <summary>
		/// Saves an assembly whose class Derived inherits Sample and declares a property, with its
		/// getter, for each token number Sample's own members use, so the two modules' tokens
		/// coincide.
		/// </summary>
		public static string derived()
		{
			string rval = Path.Combine(Path.GetTempPath(), "Derived.dll");
			PersistedAssemblyBuilder lAssembly = new PersistedAssemblyBuilder(new AssemblyName("Derived"), typeof(object).Assembly);
			TypeBuilder lType = lAssembly.DefineDynamicModule("Derived").DefineType("Derived", TypeAttributes.Public, typeof(Sample));
			int lCount = typeof(Sample).GetMethods().Where(pMethod => pMethod.Module == typeof(Sample).Module).Max(pMethod => pMethod.MetadataToken & 0xFFFFFF);
			for (int i = 1; i <= lCount; i++)
			{
				MethodBuilder lGetter = lType.DefineMethod("get_P" + i, MethodAttributes.Public | MethodAttributes.SpecialName, typeof(int), Type.EmptyTypes);
				ILGenerator lCode = lGetter.GetILGenerator();
				lCode.Emit(OpCodes.Ldc_I4, i);
				lCode.Emit(OpCodes.Ret);
				lType.DefineProperty("P" + i, PropertyAttributes.None, typeof(int), null).SetGetMethod(lGetter);
			}
			lType.CreateType();
			lAssembly.Save(rval);
			return rval;
		}

		/// <summary>
		/// Saves an assembly whose class Orphan inherits a class of an assembly that is never saved,
		/// so its types cannot be loaded.
		/// </summary>
		public static string orphan()
		{
			string rval = Path.Combine(Path.GetTempPath(), "Orphan.dll");
			Type lGone = new PersistedAssemblyBuilder(new AssemblyName("Gone"), typeof(object).Assembly).DefineDynamicModule("Gone").DefineType("Gone", TypeAttributes.Public).CreateType();
			PersistedAssemblyBuilder lAssembly = new PersistedAssemblyBuilder(new AssemblyName("Orphan"), typeof(object).Assembly);
			lAssembly.DefineDynamicModule("Orphan").DefineType("Orphan", TypeAttributes.Public, lGone).CreateType();
			lAssembly.Save(rval);
			return rval;
		}
	}
}
