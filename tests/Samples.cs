namespace DRANOVIA.Tests
{
	using System.Linq;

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
}
