/*
 * Static helpers for splitting text on spaces, DateTime calendar arithmetic, toggling a
 * launch-at-logon shortcut, and opening the application folder in Explorer. The shortcut helpers
 * share one path, RenlaRel.lnk in the user's Startup folder. GetStartUp checks whether that file
 * exists, and SetStartUp creates it through the shell COM link object declared below or deletes
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Windows.Forms;
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace RenlaRel
{
	partial class Util
	{
		/// <summary>
		/// Splits only on ' ' (tabs stay inside words), and runs of spaces give no empty entries: "
		/// a  b " gives ["a","b"]. Empty text gives an empty array.
		/// </summary>
		public static string[] SplitBySpace(string text)
		{
			List<string> arr = new List<string>();

			string cur = "";
			for (int i = 0; i < text.Length; i++)
			{
				var c = text[i];
				if (c == ' ')
				{
					if (cur.Length > 0)
					{
						arr.Add(cur);
						cur = "";
					}
				}
				else
				{
					cur += c;
				}
			}

			if (cur.Length > 0)
			{
				arr.Add(cur);
			}

			return arr.ToArray();
		}


		public static DateTime BeginOfWeek(DateTime dt, DayOfWeek startDay = DayOfWeek.Monday)
		{
			// The diff is the number of days back to startDay. Wednesday with Monday gives (7+2)%7
			// = 2; Sunday gives (7-1)%7 = 6, so the previous Monday.
			int diff = (7 + (dt.DayOfWeek - startDay)) % 7;

			return dt.AddDays(-1 * diff).Date;
		}

		public static DateTime BeginOfDay(DateTime dt)
		{
			return dt.Date;
		}

		public static DateTime BeginOfMonth(DateTime dt)
		{
			// Drops the time and creates the value with DateTimeKind.Unspecified; BeginOfYear
			// behaves the same way.
			return new DateTime(dt.Year, dt.Month, 1);
		}

		public static DateTime BeginOfYear(DateTime dt)
		{
			return new DateTime(dt.Year, 1, 1);
		}

		public static DateTime PrevDay(DateTime dt)
		{
			return dt.AddDays(-1);
		}

		public static DateTime NextDay(DateTime dt)
		{
			return dt.AddDays(1);
		}

		public static DateTime PrevWeek(DateTime dt)
		{
			return dt.AddDays(-7);
		}

		public static DateTime NextWeek(DateTime dt)
		{
			return dt.AddDays(7);
		}

		public static DateTime PrevMonth(DateTime dt)
		{
			// AddMonths clamps the day to the target month's length: March 31 becomes February 28
			// or 29.
			return dt.AddMonths(-1);
		}

		public static DateTime NextMonth(DateTime dt)
		{
			return dt.AddMonths(1);
		}

		public static DateTime PrevYear(DateTime dt)
		{
			return dt.AddYears(-1);
		}

		public static DateTime NextYear(DateTime dt)
		{
			return dt.AddYears(1);
		}

		public static DateTime PrevQuarter(DateTime dt)
		{
			return dt.AddMonths(-3);
		}

		public static DateTime NextQuarter(DateTime dt)
		{
			return dt.AddMonths(3);
		}

		public static DateTime SetMinute( DateTime dateTime, int minute, int second = 0 )
		{
			// Keeps the date and hour, sets milliseconds to 0, and drops Kind. It throws
			// ArgumentOutOfRangeException unless minute and second are 0 to 59.
			return new DateTime( dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, minute, second, 0 );
		}

		public static bool GetStartUp()
		{
			string startupPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);


			string shortcutPath = Path.Combine(startupPath, "RenlaRel.lnk");

			// Kiểm tra xem liên kết có tồn tại không
			return File.Exists(shortcutPath);
		}


		public static void SetStartUp(bool flag )
		{
			string startupPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
			string shortcutPath = Path.Combine(startupPath, "RenlaRel.lnk");
			string appPath = Assembly.GetExecutingAssembly().Location;


			// true overwrites any existing shortcut with one that points at this assembly and runs
			// in its folder; false deletes the shortcut only if it exists.
			if( flag )
			{
				// Tạo liên kết
				IShellLink shellLink = (IShellLink)new ShellLink();
				shellLink.SetDescription( "RenlaRel" );
				shellLink.SetPath( appPath );
				shellLink.SetWorkingDirectory( Path.GetDirectoryName( appPath ) );

				IPersistFile persistFile = (IPersistFile)shellLink;
				persistFile.Save( shortcutPath, false );
			}
			else
			{
				// Xoá liên kết khỏi thư mục Startup
				if( File.Exists( shortcutPath ) )
				{
					File.Delete( shortcutPath );
				}        
			}
		}

		/// <summary>
		/// new ShellLink() creates the COM object identified by this Guid, and the cast to
		/// IShellLink queries that interface on it.
		/// </summary>
		[ComImport]
		[Guid( "00021401-0000-0000-C000-000000000046" )]
		class ShellLink
		{
		}

		/// <summary>
		/// With InterfaceIsIUnknown, calls go by slot position, so these methods must keep this
		/// exact order; reordering or removing any of them calls the wrong native method.
		/// </summary>
		[ComImport]
		[InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
		[Guid( "000214F9-0000-0000-C000-000000000046" )]
		interface IShellLink
		{
			void GetPath( [Out, MarshalAs( UnmanagedType.LPWStr )] StringBuilder pszFile, int cchMaxPath, ref IntPtr pfd, int fFlags );
			void GetIDList( out IntPtr ppidl );
			void SetIDList( IntPtr pidl );
			void GetDescription( [Out, MarshalAs( UnmanagedType.LPWStr )] StringBuilder pszName, int cchMaxName );
			void SetDescription( [MarshalAs( UnmanagedType.LPWStr )] string pszName );
			void GetWorkingDirectory( [Out, MarshalAs( UnmanagedType.LPWStr )] StringBuilder pszDir, int cchMaxPath );
			void SetWorkingDirectory( [MarshalAs( UnmanagedType.LPWStr )] string pszDir );
			void GetArguments( [Out, MarshalAs( UnmanagedType.LPWStr )] StringBuilder pszArgs, int cchMaxPath );
			void SetArguments( [MarshalAs( UnmanagedType.LPWStr )] string pszArgs );
			void GetHotkey( out short pwHotkey );
			void SetHotkey( short wHotkey );
			void GetShowCmd( out int piShowCmd );
			void SetShowCmd( int iShowCmd );
			void GetIconLocation( [Out, MarshalAs( UnmanagedType.LPWStr )] StringBuilder pszIconPath, int cchIconPath );
			void SetIconLocation( [MarshalAs( UnmanagedType.LPWStr )] string pszIconPath, int iIcon );
			void SetRelativePath( [MarshalAs( UnmanagedType.LPWStr )] string pszPathRel, int dwReserved );
			void Resolve( IntPtr hwnd, int fFlags );
			void SetPath( [MarshalAs( UnmanagedType.LPWStr )] string pszFile );
		}


		public static void ViewAppInFinder()
		{
			// Lấy đường dẫn của ứng dụng
			string appPath = Assembly.GetExecutingAssembly().Location;

			// Lấy thư mục chứa ứng dụng
			string appDirectory = Path.GetDirectoryName(appPath);

			// Kiểm tra xem thư mục có tồn tại không
			if (Directory.Exists(appDirectory))
			{
				// Mở thư mục trong Windows Explorer
				System.Diagnostics.Process.Start("explorer.exe", appDirectory);
			}
			else
			{
				// Raised when the folder is missing, instead of starting Explorer.
				throw new DirectoryNotFoundException($"The directory '{appDirectory}' does not exist.");
			}
		}
	}
}
