/*
 * Shows a borderless splash window while start-up runs in order: status label, key-value store and
 * database set-up, then login. StartLogin loads the saved configuration and closes the splash. It
 * then hands control to the main form, which either completes login or opens the login form.
 * TaskInfoManager keeps a shared, lock-guarded list of progress records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaRel
{
	public partial class StartUpForm : Form
	{
		LanroTorTMWConnect MainForm;

		public StartUpForm( LanroTorTMWConnect mainForm )
		{
			InitializeComponent();
			MainForm = mainForm;
		}

		private void StartUpForm_Load( object sender, EventArgs e )
		{
			// Not awaited: InitAll catches its own exceptions, and Load returns at its first
			// await.
			InitAll();


		}


		async Task InitAll()
		{
			try
			{
				this.Invoke((MethodInvoker)delegate () { action_lb.Text = "Khởi tạo cơ sở dữ liệu ..."; });
				// Khoi tao db
				KVCli.Initialize();

				WTMManager.InitDataBase();

				this.Invoke((MethodInvoker)delegate () { action_lb.Text = "Đang đăng nhập ..."; });

				await StartLogin();
			}
			catch( Exception ex )
			{
				// A set-up or a configuration load that fails, such as with no network, is logged
				// and the user is asked to log in, as when no saved session is found.
				Logger.LogError( ex.Message + "\n" + ex.StackTrace );
				Close();
				MainForm.OpenLoginForm();
			}

			// Reached after both success and failure, so the server starts either way.
			WebConnectorServer.Start();
		}

		private async Task StartLogin()
		{
			Logger.Log( "Start login:" );
			bool dbConfig = await KVCli.LoadDBConfiguration();

			Logger.Log( "DB Config: " + (dbConfig).ToString() );


			// Each branch closes the splash before calling back into MainForm, on the UI thread
			// through Invoke.
			if( dbConfig )
			{
				this.Invoke( (MethodInvoker)delegate ()
				{
					action_lb.Text = "Đăng nhập thành công.";
					Close();
					MainForm.OnLoginComplete();
				} );
			}
			else
			{
				this.Invoke( (MethodInvoker)delegate ()
				{
					action_lb.Text = "Cần đăng nhập lại ...";
					this.Hide();
					Close();
					MainForm.OpenLoginForm();
				} );
			}
		}
	}


	/// <summary>
	/// Lock guards taskInfos for every add, find and remove. RemoveTaskInfoBy... collects matches
	/// under the lock, then removes each one separately.
	/// </summary>
	class TaskInfoManager
	{
		public static object Lock = new object();
		private static List<TaskInfo> taskInfos = new List<TaskInfo>();

		public static TaskInfo Make( string tag = "", string name = "", string description = "", double progress = 0.0, TaskInfoStatus status = TaskInfoStatus.Pending )
		{
			TaskInfo taskInfo = new TaskInfo();
			taskInfo.Tag = tag;
			taskInfo.Name = name;
			taskInfo.Description = description;
			taskInfo.Progress = progress;
			taskInfo.Status = status;

			lock( Lock ) taskInfos.Add( taskInfo );

			return taskInfo;
		}

		public static void RemoveTaskInfoByTag( string tag )
		{
			List<TaskInfo> foundItems;
			lock( Lock ) foundItems = taskInfos.FindAll( ( x ) => x.Tag == tag );
			foreach( TaskInfo taskInfo in foundItems )
				Remove( taskInfo );
		}
		public static void RemoveTaskInfoByName( string name )
		{
			List<TaskInfo> foundItems;
			lock( Lock ) foundItems = taskInfos.FindAll( ( x ) => x.Name == name );
			foreach( TaskInfo taskInfo in foundItems )
				Remove( taskInfo );
		}

		public static void Remove( TaskInfo taskInfo )
		{
			lock( Lock )
			{
				taskInfos.Remove( taskInfo );
			}
		}

		/// <summary>
		/// Returns the shared list itself, not a copy, while the other members change it only under
		/// Lock.
		/// </summary>
		public static List<TaskInfo> GetTaskInfos()
		{
			return taskInfos;
		}
	}

	class TaskInfo
	{
		public string Tag;
		public string Name;
		public string Description;
		public double Progress;
		public TaskInfoStatus Status;

		public void Remove()
		{
			TaskInfoManager.Remove( this );
		}


	}
}
