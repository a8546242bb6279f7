/*
 * Runs the Windows Forms message loop on an STA thread around an UninstallerContext.
 */
using System;
using System.Windows.Forms;

namespace RedistributableUninstaller
{
	internal static class Program
	{
		#region Entry point

		[STAThread]
		static void Main()
		{
			Application.Run(new UninstallerContext());
		}

		#endregion
	}
}
