using System;
using System.Windows.Forms;

namespace ALVAZA
{
	internal static class Program
	{
		/// <summary>Start options: device=, com=, expert=1, define=A,B, log=FILE (see README).</summary>
		[STAThread]
		private static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new FormMain(args));
		}
	}
}
