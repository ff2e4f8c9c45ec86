namespace DRANOVIA.Tests
{
	using System.IO;
	using Xunit;

	/// <summary>
	/// Every test that turns the debug log on writes the same DRANOVIA.log, so they stay in this
	/// one class, whose tests run in turn.
	/// </summary>
	public class LogTests
	{
		private static string mLog = Path.ChangeExtension(typeof(NEThdlr).Assembly.Location, "log");

		private static string[] readLog()
		{
			using (StreamReader lReader = new StreamReader(new FileStream(mLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return lReader.ReadToEnd().Split('\n');
		}

		[Fact]
		public void TermClosesTheDebugLogWithTheTermBanner()
		{
			EvvirenDotNet_Interface lHost = HostTests.start(1);
			lHost.Term();
			string[] lLines = File.ReadAllLines(mLog);
			Assert.Equal("=================== TERM ===================", lLines[lLines.Length - 1]);
		}

		[Fact]
		public void WriteLogLinesAreInTheLogAfterFlushLog()
		{
			EvvirenDotNet_Interface lHost = HostTests.start(1);
			try
			{
				lHost.WriteLog("a line from the host");
				lHost.WriteLog("a {braced} line");
				lHost.FlushLog();
				Assert.Contains("a line from the host", readLog());
				Assert.Contains("a {braced} line", readLog());
			}
			finally
			{
				lHost.Term();
			}
		}
	}
}
