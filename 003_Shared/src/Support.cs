/*
 * Relays user-facing messages as a static event tagged with a LogLevel, classifies chip IDs and
 * protocol versions by their enum order, and recognizes a few file types by extension. It also
 * runs actions on the WPF dispatcher when an Application exists, and otherwise inline on the
 * caller's thread. The dispatcher helpers keep every WPF reference in non-inlined methods, so a
 * missing PresentationFramework surfaces as a catchable FileNotFoundException.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;


namespace Shared
{
	public class Support
	{
		public class MessageReportedEventArgs : System.EventArgs
		{
			public LogLevel Level;
			public string Message;
		}

		/// <summary>
		/// Handlers run synchronously on the raising thread with a null sender; with no subscriber,
		/// every Show method drops its message.
		/// </summary>
		public static event EventHandler<MessageReportedEventArgs> MessageEvent;

		public static void ShowNotification(string msg)
		{
			if (MessageEvent != null)
			{
				MessageEvent(null, new MessageReportedEventArgs
				{
					Level = LogLevel.Notification,
					Message = msg
				});
			}
		}

		public static void ShowWarning(string warning)
		{
			if (MessageEvent != null)
			{
				MessageEvent(null, new MessageReportedEventArgs
				{
					Level = LogLevel.Warning,
					Message = warning
				});
			}
		}

		public static void ShowError(string error)
		{
			if (MessageEvent != null)
			{
				MessageEvent(null, new MessageReportedEventArgs
				{
					Level = LogLevel.Error,
					Message = error
				});
			}
		}

		public static void ShowSuccess(string msg)
		{
			if (MessageEvent != null)
			{
				MessageEvent(null, new MessageReportedEventArgs
				{
					Level = LogLevel.Success,
					Message = msg
				});
			}
		}

		public static void ShowMessageBox(string msg)
		{
			if (MessageEvent != null)
			{
				MessageEvent(null, new MessageReportedEventArgs
				{
					Level = LogLevel.MessageBox,
					Message = msg
				});
			}
		}

		public static void ShowMessageBoxModal(string msg)
		{
			if (MessageEvent != null)
			{
				MessageEvent(null, new MessageReportedEventArgs
				{
					Level = LogLevel.MessageBoxModal,
					Message = msg
				});
			}
		}

		public static void ShowErrorMessageBox(string msg)
		{
			if (MessageEvent != null)
			{
				MessageEvent(null, new MessageReportedEventArgs
				{
					Level = LogLevel.ErrorMessageBox,
					Message = msg
				});
			}
		}

		public static void RefreshScreen()
		{
			if (MessageEvent != null)
			{
				// Handlers must tolerate a null Message, since this level carries none.
				MessageEvent(null, new MessageReportedEventArgs
				{
					Level = LogLevel.RefreshScreen,
					Message = null
				});
			}
		}

		public static bool IsImagerID(ChipID id)
		{
			// Depends on ChipID order: any value from MAX11925 upward counts, except MTP and
			// Unknown, so inserting enum members changes the result.
			return id >= ChipID.MAX11925 && id != ChipID.MTP && id != ChipID.Unknown;
		}

		public static bool IsImagerOrMTPID(ChipID id)
		{
			return IsImagerID(id) || id == ChipID.MTP;
		}

		public static bool IsFp3xID(ChipID id)
		{
			return id < ChipID.MAX11925;
		}

		public static bool IsNORVAVANProtocol(ProtocolVersion ver)
		{
			// The same ordering rule applies to ProtocolVersion, starting at SDTTP1.
			return ver >= ProtocolVersion.SDTTP1 && ver != ProtocolVersion.Unknown;
		}

		public static bool IsNORVAVANCfgFile(string path)
		{
			bool flag = false;

			// ToUpper makes the match case-insensitive, so 'a.dat' and 'A.DAT' both pass;
			// 'a.dat.bak' does not, because only the last extension counts.
			if (Path.GetExtension(path).ToUpper() == ".DAT")
			{
				flag = true;
			}

			return flag;
		}

		public static bool IsALRAVIKFile(string path)
		{
			bool flag = false;

			if (Path.GetExtension(path).ToUpper() == ".ALRAVIK")
			{
				flag = true;
			}

			return flag;
		}

		public static bool IsJSONFile(string path)
		{
			bool flag = false;
			
			if (Path.GetExtension(path).ToUpper() == ".JSON")
			{
				flag = true;
			}
			
			return flag;
		}

		public static void Invoke(Action a)
		{
			// Without a WPF Application, as in tests, the action runs on the calling thread.
			if (HasApplication())
			{
				// Dispatcher.Invoke blocks until the action finishes on the dispatcher thread.
				ApplicationInvoke(a);
			}
			else
			{
				a();
			}
		}

		public static void BeginInvoke(Action a)
		{
			if (HasApplication())
			{
				ApplicationBeginInvoke(a);
			}
			else
			{
				// Without an Application the action completes before BeginInvoke returns, unlike
				// on the queued dispatcher path.
				a();
			}
		}

		public static void BeginInvoke(DispatcherPriority priority, Action a)
		{
			if (HasApplication())
			{
				ApplicationBeginInvoke(priority, a);
			}
			else
			{
				// The priority has no effect on this inline path.
				a();
			}
		}

		/// <summary>
		/// The WPF calls sit in methods of their own: Application lives in PresentationFramework,
		/// which Mono lacks, so only these methods fail to load there, and then there is no
		/// Application.
		/// </summary>
		private static bool HasApplication()
		{
			try
			{
				return ApplicationExists();
			}
			catch (FileNotFoundException)
			{
				// This is thrown when PresentationFramework can't be loaded while
				// ApplicationExists is being compiled.
				return false;
			}
		}

		/// <summary>
		/// NoInlining keeps Application out of the caller's body, so the load failure occurs inside
		/// HasApplication's try rather than when the caller itself is compiled.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static bool ApplicationExists()
		{
			return Application.Current != null && Application.Current.Dispatcher != null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ApplicationInvoke(Action a)
		{
			Application.Current.Dispatcher.Invoke(a);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ApplicationBeginInvoke(Action a)
		{
			Application.Current.Dispatcher.BeginInvoke(a);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ApplicationBeginInvoke(DispatcherPriority priority, Action a)
		{
			Application.Current.Dispatcher.BeginInvoke(priority, a);
		}
	}
}
