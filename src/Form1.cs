/*
 * Collects media file paths, shows each file's size, ratio and fps as read through MediainfoClass,
 * and runs EncodingClass on every listed file on a background thread. files_list and info_list
 * stay row-aligned: each add puts one entry in both, erasing removes the same indices, and the
 * encoder reads ratio and fps back out of the info row and overwrites that row with its status.
 * EncodingCancel is shared by the UI thread and the worker; Cancel and closing set it, and
 * Encoding checks it between stages. The output folder path persists in ouput.ini beside the
 * executable, and a Temp folder there is created on load and deleted on close. The form passes
 * itself to each EncodingClass, and the public getters at the end expose its output box, folder
 * dialog and progress bar.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Text;

namespace BralaNex
{
	/// <summary>
	/// Form1에 대한 요약 설명입니다.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox outputFolder_txt;
		private System.Windows.Forms.Button find_btn;
		private System.Windows.Forms.Button add_btn;
		private System.Windows.Forms.ListBox files_list;
		private System.Windows.Forms.ListBox info_list;
		private System.Windows.Forms.Button cancel_btn;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.RichTextBox about_txt;
		private System.Windows.Forms.Button clear_btn;
		private System.Windows.Forms.Button encoding_btn;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.NotifyIcon trayIcon;
		private System.Windows.Forms.FolderBrowserDialog output_dlg;
		private System.Windows.Forms.OpenFileDialog add_dlg;
		/// <summary>
		/// 필수 디자이너 변수입니다.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Written on the UI thread by Cancel and Closing and read by Encoding on the worker.
		/// Encoding resets it to false when it starts, after a cancel break, and in its final
		/// Invoke, so a cancel pressed while no run is active is discarded.
		/// </summary>
		private bool EncodingCancel;

		public Form1()
		{
			InitializeComponent();
		}

		/// <summary>
		/// 사용 중인 모든 리소스를 정리합니다.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form 디자이너에서 생성한 코드
		/// <summary>
		/// 디자이너 지원에 필요한 메서드입니다.
		/// 이 메서드의 내용을 코드 편집기로 수정하지 마십시오.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.cancel_btn = new System.Windows.Forms.Button();
			this.files_list = new System.Windows.Forms.ListBox();
			this.find_btn = new System.Windows.Forms.Button();
			this.outputFolder_txt = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.add_btn = new System.Windows.Forms.Button();
			this.info_list = new System.Windows.Forms.ListBox();
			this.clear_btn = new System.Windows.Forms.Button();
			this.encoding_btn = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.about_txt = new System.Windows.Forms.RichTextBox();
			this.trayIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.output_dlg = new System.Windows.Forms.FolderBrowserDialog();
			this.add_dlg = new System.Windows.Forms.OpenFileDialog();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Location = new System.Drawing.Point(4, 4);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(586, 358);
			this.tabControl1.TabIndex = 0;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.progressBar);
			this.tabPage1.Controls.Add(this.cancel_btn);
			this.tabPage1.Controls.Add(this.files_list);
			this.tabPage1.Controls.Add(this.find_btn);
			this.tabPage1.Controls.Add(this.outputFolder_txt);
			this.tabPage1.Controls.Add(this.label1);
			this.tabPage1.Controls.Add(this.add_btn);
			this.tabPage1.Controls.Add(this.info_list);
			this.tabPage1.Controls.Add(this.clear_btn);
			this.tabPage1.Controls.Add(this.encoding_btn);
			this.tabPage1.Controls.Add(this.label3);
			this.tabPage1.Controls.Add(this.label4);
			this.tabPage1.Location = new System.Drawing.Point(4, 21);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(578, 333);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Encoding";
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(4, 304);
			this.progressBar.Maximum = 1000;
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(568, 24);
			this.progressBar.Step = 1;
			this.progressBar.TabIndex = 6;
			// 
			// cancel_btn
			// 
			this.cancel_btn.Location = new System.Drawing.Point(6, 270);
			this.cancel_btn.Name = "cancel_btn";
			this.cancel_btn.Size = new System.Drawing.Size(75, 28);
			this.cancel_btn.TabIndex = 5;
			this.cancel_btn.Text = "Cancel";
			this.cancel_btn.Click += new System.EventHandler(this.cancel_btn_Click);
			// 
			// files_list
			// 
			this.files_list.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.files_list.HorizontalScrollbar = true;
			this.files_list.ItemHeight = 12;
			this.files_list.Location = new System.Drawing.Point(6, 50);
			this.files_list.Name = "files_list";
			this.files_list.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.files_list.Size = new System.Drawing.Size(434, 216);
			this.files_list.TabIndex = 3;
			// 
			// find_btn
			// 
			this.find_btn.Location = new System.Drawing.Point(406, 4);
			this.find_btn.Name = "find_btn";
			this.find_btn.Size = new System.Drawing.Size(80, 23);
			this.find_btn.TabIndex = 2;
			this.find_btn.Text = "Find";
			this.find_btn.Click += new System.EventHandler(this.find_btn_Click);
			// 
			// outputFolder_txt
			// 
			this.outputFolder_txt.Location = new System.Drawing.Point(96, 4);
			this.outputFolder_txt.Name = "outputFolder_txt";
			this.outputFolder_txt.ReadOnly = true;
			this.outputFolder_txt.Size = new System.Drawing.Size(306, 21);
			this.outputFolder_txt.TabIndex = 1;
			this.outputFolder_txt.Text = "";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(4, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(92, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "Output Folder :";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// add_btn
			// 
			this.add_btn.Location = new System.Drawing.Point(492, 4);
			this.add_btn.Name = "add_btn";
			this.add_btn.Size = new System.Drawing.Size(80, 23);
			this.add_btn.TabIndex = 2;
			this.add_btn.Text = "Add Files";
			this.add_btn.Click += new System.EventHandler(this.add_btn_Click);
			// 
			// info_list
			// 
			this.info_list.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.info_list.Enabled = false;
			this.info_list.ItemHeight = 12;
			this.info_list.Location = new System.Drawing.Point(442, 50);
			this.info_list.Name = "info_list";
			this.info_list.SelectionMode = System.Windows.Forms.SelectionMode.None;
			this.info_list.Size = new System.Drawing.Size(130, 216);
			this.info_list.TabIndex = 3;
			// 
			// clear_btn
			// 
			this.clear_btn.Location = new System.Drawing.Point(86, 270);
			this.clear_btn.Name = "clear_btn";
			this.clear_btn.Size = new System.Drawing.Size(148, 28);
			this.clear_btn.TabIndex = 5;
			this.clear_btn.Text = "Erase of selected Files";
			this.clear_btn.Click += new System.EventHandler(this.clear_btn_Click);
			// 
			// encoding_btn
			// 
			this.encoding_btn.Location = new System.Drawing.Point(240, 270);
			this.encoding_btn.Name = "encoding_btn";
			this.encoding_btn.Size = new System.Drawing.Size(332, 28);
			this.encoding_btn.TabIndex = 5;
			this.encoding_btn.Text = "Encode to DPG files";
			this.encoding_btn.Click += new System.EventHandler(this.encoding_btn_Click);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(6, 30);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(44, 18);
			this.label3.TabIndex = 4;
			this.label3.Text = "Files";
			this.label3.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(442, 30);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(132, 18);
			this.label4.TabIndex = 4;
			this.label4.Text = "Info (Size, Ratio, Fps)";
			this.label4.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.about_txt);
			this.tabPage2.Location = new System.Drawing.Point(4, 21);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(578, 333);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "About";
			// 
			// about_txt
			// 
			this.about_txt.Location = new System.Drawing.Point(2, 4);
			this.about_txt.Name = "about_txt";
			this.about_txt.ReadOnly = true;
			this.about_txt.Size = new System.Drawing.Size(574, 328);
			this.about_txt.TabIndex = 0;
			this.about_txt.Text = "";
			// 
			// trayIcon
			// 
			this.trayIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIcon.Icon")));
			this.trayIcon.Text = "Vellara DPG Encoder";
			this.trayIcon.DoubleClick += new System.EventHandler(this.trayIcon_DoubleClick);
			// 
			// output_dlg
			// 
			this.output_dlg.Description = "Select the folder \nwhere the file which is converted will enter.";
			// 
			// add_dlg
			// 
			this.add_dlg.Filter = "Media Files|*.avi;*.divx;*.ogm;*.mkv;*.mp4;*.k3g;*.skm;*.asf;*.wmv;*.mpg|All Fil" +
				"es|*.*";
			this.add_dlg.Multiselect = true;
			// 
			// Form1
			// 
			this.AllowDrop = true;
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.ClientSize = new System.Drawing.Size(594, 365);
			this.Controls.Add(this.tabControl1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.Text = "Vellara DPG Encoder v0.3";
			this.Resize += new System.EventHandler(this.Form1_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.Form1_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.Form1_DragEnter);
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// 해당 응용 프로그램의 주 진입점입니다.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			bool mFlags;

			// The out flag is true only for the process that created the named mutex, so a second
			// launch gets false and returns without showing a form. The mutex is released only
			// after Run returns, when the main form has closed.
			Mutex mutex = new Mutex(true, "KDE", out mFlags);

			if(mFlags)
			{
				Application.Run(new Form1());		
				mutex.ReleaseMutex();
			}
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{

			about_txt.Text = "";

			about_txt.Text += "\n프로그램 : Vellara DPG Encoder" ;
			about_txt.Text += "\n버전 : v0.3" ;
			about_txt.Text += "\n버전 배포일 : 2008년 04월 01일" ;
			about_txt.Text += "\n최초 제작일 : 2008년 03월 10일" ;
			about_txt.Text += "\n만든이 : 홍길동" ;
			about_txt.Text += "\n이메일 : author@mail.example";
			about_txt.Text += "\n홈페이지 : http://www.dpgtool.example";
			about_txt.Text += "\n";

			about_txt.Text += "\n업데이트 내용 (v0.3)";
			about_txt.Text += "\n1.  영상과 음성의 싱크를 맞췄습니다.";
			about_txt.Text += "\n2.  테스트 인코딩을 제외 하였습니다.";
			about_txt.Text += "\n3.  가로 스크롤바를 만들었습니다. 파일명이 길어질때 나옵니다.";
			about_txt.Text += "\n4.  완료 폴더의 용량이 없을 때 다른 폴더로 지정 할 수 있게 했습니다.";			
			about_txt.Text += "\n";

			about_txt.Text += "\n사용방법";
			about_txt.Text += "\n1. Output Folder를 Find 버튼을 눌러 DPG파일이 들어갈 폴더를 설정합니다.";
			about_txt.Text += "\n2. Add Files 버튼을 누르고 컨버팅할 파일을 선택합니다. 파일은 다중 선택이 가능합니다.";
			about_txt.Text += "\n3. Encode to DPG Files 버튼을 눌러 인코딩을 시작합니다.";
			about_txt.Text += "\n4. 아래에 상태가 나타납니다.";
			about_txt.Text += "\n";

			about_txt.Text += "\n사양";
			about_txt.Text += "\n 기본적인 사양은 테스트를 안했습니다.";
			about_txt.Text += "\n 윈도우 XP와 윈도우서버 2003에서 테스트 확인 했습니다.";
			about_txt.Text += "\n 윈도우 깔린 드라이브의 공간이 기본적으로 1G이상의 공간이 있어야 인코딩이 됩니다.";
			about_txt.Text += "\n";
			about_txt.Text += "\n";

			this.EncodingCancel = false;

			// The whole file content becomes the folder path, which matches Form1_Closing writing
			// the text box with no terminator. If the file is absent the box stays empty, and Find
			// then starts browsing from C:\.
			FileInfo finfo =  new FileInfo(Application.StartupPath + @"\ouput.ini");			
			if(finfo.Exists)
			{
				using(StreamReader stream = new StreamReader(Application.StartupPath + @"\ouput.ini", System.Text.Encoding.Default))
				{					
					outputFolder_txt.Text = stream.ReadToEnd();	
										
				}	
			}

			// Created on load and deleted recursively in Form1_Closing.
			DirectoryInfo dInfo = new DirectoryInfo(Application.StartupPath + @"\Temp");
			if(!dInfo.Exists)
			{
				dInfo.Create();
			}
		}

		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			//프로그램이 돌아가고 있는지 확인

			System.Diagnostics.Process[] process = System.Diagnostics.Process.GetProcesses();
			
			// The check covers every mencoder or ffmpeg process on the machine, not only ones this
			// program started. The break means the first live one prompts once, and any answer but
			// Yes cancels the close.
			foreach(System.Diagnostics.Process p in process)
			{				
				if(p.ProcessName == "mencoder" || p.ProcessName == "ffmpeg")
				{
					if(p.HasExited == false)
					{
						DialogResult result =  MessageBox.Show("인코딩 중입니다. 종료하시겠습니까?", "확인", MessageBoxButtons.YesNo);

						if(result != DialogResult.Yes)
						{
							e.Cancel = true;
						}			
						break;
					}
				}
			}

			process.Initialize();
			process = null;

			// When the close goes ahead, the worker is flagged to stop and both tools are killed
			// before the folder is saved and Temp is removed. Any exception in these steps is
			// swallowed, so it cannot block the form from closing.
			if(!e.Cancel)
			{
				try
				{
					this.EncodingCancel = true;

									
					kill_Application("mencoder");
					kill_Application("ffmpeg");
					
					using(StreamWriter stream =  new StreamWriter(Application.StartupPath + @"\ouput.ini", false, System.Text.Encoding.Default))
					{
						stream.Write(outputFolder_txt.Text);
						stream.Flush();
						stream.Close();
					}

					DirectoryInfo dInfo =  new DirectoryInfo(Application.StartupPath + @"\Temp");
					if(dInfo.Exists)
					{
						dInfo.Delete(true);
					}
				}
				catch
				{
				}
			}

		}


		private void Form1_Resize(object sender, System.EventArgs e)
		{
			// Minimizing swaps the taskbar button for the tray icon; trayIcon_DoubleClick reverses
			// both and restores the Normal state.
			if(this.WindowState == FormWindowState.Minimized)
			{
				trayIcon.Visible = true;
				this.ShowInTaskbar = false;
			}
		}


		private void trayIcon_DoubleClick(object sender, System.EventArgs e)
		{
			trayIcon.Visible = false;
			this.ShowInTaskbar = true;
			this.WindowState = FormWindowState.Normal;
		}


		private void Form1_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// Only file drops are accepted, as Copy, so DragDrop can cast its data to a string
			// array of paths; AllowDrop is switched on in InitializeComponent.
			if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop))
				e.Effect = System.Windows.Forms.DragDropEffects.Copy;
			else
				e.Effect = System.Windows.Forms.DragDropEffects.None;
		}

		private void Form1_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			string[] fileInformation = (string[]) e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop);
			int total = fileInformation.Length;

			if(total > 0)
			{
				for(int count = 0; count < total; count++)
				{
					FileInfo info = new FileInfo(fileInformation[count]);

					string ext = info.Extension.ToLower();

					// The extension is lowercased first, so ".AVI" passes. The list matches the
					// Media Files filter of add_dlg, and any other file is skipped without a
					// message.
					if(ext == ".avi" || ext == ".divx" || ext == ".ogm" || ext == ".mkv" || ext == ".mp4" || ext == ".k3g" || ext == ".skm" || ext == ".asf" || ext == ".wmv" || ext == ".mpg")
					{					
						files_list.Items.Add(fileInformation[count]);
						// Each accepted path adds exactly one info row, either "WxH, ratio, fps"
						// or Fail, which keeps info_list aligned with files_list. Encoding later
						// splits this text on commas, taking the second field as ratio and the
						// third as fps.
						Class.MediainfoClass mclass = new BralaNex.Class.MediainfoClass(fileInformation[count]);
					
						// A size that parses to zero or less is treated as unreadable media.
						if(Double.Parse(mclass.getFileSize()) > 0)
						{
							info_list.Items.Add(mclass.getWidth() + "x" + mclass.getHeight() + ", " + mclass.getScale() + ", " + mclass.getFPS());					
						}
						else
						{
							info_list.Items.Add("Fail");
						}
	
						// This runs on the UI thread, so the pause followed by DoEvents lets the
						// form repaint between files.
						System.Threading.Thread.Sleep(500);
						Application.DoEvents();
					}
					else
					{
						continue;
					}				
				}		
			}
		}

		private void add_btn_Click(object sender, System.EventArgs e)
		{
			Application.DoEvents();

			// The name box starts empty. Unlike drag and drop, files picked here get no extension
			// check, since the dialog also offers All Files.
			add_dlg.FileName = "";
			if(add_dlg.ShowDialog() == DialogResult.OK)
			{
				string[] fileInformation = add_dlg.FileNames;
				for(int count = 0; count < fileInformation.Length; count++)
				{
					files_list.Items.Add(fileInformation[count]);
					Class.MediainfoClass mclass = new BralaNex.Class.MediainfoClass(fileInformation[count]);
					
					if(Double.Parse(mclass.getFileSize()) > 0)
					{
						info_list.Items.Add(mclass.getWidth() + "x" + mclass.getHeight() + ", " + mclass.getScale() + ", " + mclass.getFPS());					
					}
					else
					{
						info_list.Items.Add("Fail");
					}
	
					System.Threading.Thread.Sleep(500);
					Application.DoEvents();
				}
			}
		}

		private void find_btn_Click(object sender, System.EventArgs e)
		{
			// Browsing starts at the current output folder, or at C:\ when none has been chosen.
			output_dlg.SelectedPath = (outputFolder_txt.Text != string.Empty) ? outputFolder_txt.Text : "C:\\"; 
			if(output_dlg.ShowDialog() == DialogResult.OK)
			{
				outputFolder_txt.Text = output_dlg.SelectedPath;
			}
		}

		private void clear_btn_Click(object sender, System.EventArgs e)
		{
			// The selection is copied first because removing an item clears it under Mono; the
			// rows go from last to first so the earlier indices stay valid, and info_list is
			// removed at the same index to keep both lists row-aligned.
			int[] selected = new int[files_list.SelectedIndices.Count];
			files_list.SelectedIndices.CopyTo(selected, 0);
			for(int count = selected.Length - 1; count >= 0; count--)
			{
				int index = selected[count];
				files_list.Items.RemoveAt(index);
				info_list.Items.RemoveAt(index);	
			}
		}

		private void cancel_btn_Click(object sender, System.EventArgs e)
		{
			this.EncodingCancel = true;
			kill_Application("mencoder");
			kill_Application("ffmpeg");
		}

		private void encoding_btn_Click(object sender, System.EventArgs e)
		{
			
			progressBar.Value = 0;

			// Encoding starts only when a folder is set, that folder exists, and at least one file
			// is listed; otherwise a message names the missing step.
			if(outputFolder_txt.Text != "")
			{
				DirectoryInfo dInfo = new DirectoryInfo(outputFolder_txt.Text);				
				if(dInfo.Exists)
				{
					if(files_list.Items.Count > 0)
					{
						Thread encodeThread =  new Thread(new ThreadStart(Encoding));
						// As a background thread it does not keep the process alive once the form
						// has closed.
						encodeThread.IsBackground = true;
						encodeThread.Start();
					}
					else
					{
						MessageBox.Show("Add Movie Files.", "Confirm");
					}
				}
				else
				{
					MessageBox.Show("Is not the directory which exists.", "Confirm");
				}

			}
			else
			{
				MessageBox.Show("Select Result Folder.", "Confirm");
			}
		}

		private void Encoding()
		{			
			this.EncodingCancel = false;

			this.Invoke(new MethodInvoker(delegate
			{
				find_btn.Enabled = false;
				encoding_btn.Enabled = false;
				clear_btn.Enabled = false;
			}));

			// Runs on a worker thread, so buttons, lists and the progress bar are changed on the
			// form's thread through Invoke; the loop reads the live item count, so rows added or
			// erased mid-run shift which file pairs with which info row.
			for(int count = 0; count < files_list.Items.Count; count++)
			{
				if(!this.EncodingCancel)
				{
					string filename = files_list.Items[count].ToString();
					string info = info_list.Items[count].ToString();

					// These defaults apply when the info row has no comma-separated fields. An
					// info row "640x480, A, B" splits into three parts, and Trim gives ratio "A"
					// and fps "B".
					string ratio = "4/3";

					string fps = "15";

					string[] temp;				

					// A row holding Fail or one of these status words is not encoded, but it still
					// reaches the Complete or Cancel step below.
					if(info != "Cancel" && info != "Fail" && info != "Vedio Encoding" && info != "Audio Encoding" && info != "Skip Info" && info != "Media Info" && info != "Copy File")
					{
						temp = info.Split(',');

						if(temp.Length > 1)
						{
							ratio = temp[1].Trim();
							fps = temp[2].Trim();
						}

						// The stages run in order: video, audio, then DPG. Each is guarded by the
						// flag, so a cancel during one stage skips the ones after it.
						Class.EncodingClass encoder =  new BralaNex.Class.EncodingClass(filename, ratio, fps, this);

						if(!this.EncodingCancel)
						{
							setInfoList(count, "Vedio Encoding");

							System.Threading.Thread.Sleep(500);
							Application.DoEvents();

							encoder.VideoEncoding();
						}

						if(!this.EncodingCancel)
						{
							setInfoList(count, "Audio Encoding");

							System.Threading.Thread.Sleep(500);
							Application.DoEvents();

							encoder.AudioEncoding();
						}

						if(!this.EncodingCancel)
						{
							setInfoList(count, "Making DPG");

							System.Threading.Thread.Sleep(500);
							Application.DoEvents();

							encoder.DpgMaker();
						}					
					}


					// On a cancel the current row shows Cancel, the flag is cleared and the loop
					// stops, leaving later rows untouched.
					if(!this.EncodingCancel)
					{						
						setInfoList(count, "Complete");
					}
					else
					{						
						setInfoList(count, "Cancel");
						this.EncodingCancel = false;
						break;
					}

				}
				else
				{
					// A cancel seen at the top of an iteration stops the run without changing that
					// row's text.
					this.EncodingCancel = false;				
				
					break;
				}
			}

			// Both lists are cleared whether the run finished or was cancelled, so the final
			// statuses disappear once the buttons are enabled again.
			this.Invoke(new MethodInvoker(delegate
			{
				progressBar.Value = 0;
				this.EncodingCancel = false;			

				find_btn.Enabled = true;
				encoding_btn.Enabled = true;
				clear_btn.Enabled = true;

				this.info_list.Items.Clear();
				this.files_list.Items.Clear();
			}));
		}

		/// <summary>
		/// Matches by process name without extension and kills every live instance; one that
		/// cannot be killed, such as another user's, is passed over so closing still saves and
		/// cleans up.
		/// </summary>
		private void kill_Application(string program)
		{
			// By name, because under Mono reading the name of a process that has just exited throws.
			System.Diagnostics.Process[] process = System.Diagnostics.Process.GetProcessesByName(program);
			
			foreach(System.Diagnostics.Process p in process)
			{				
				try
				{
					if(p.HasExited == false)
					{
						p.Kill();
					}
				}
				catch
				{
				}
			}
			process.Initialize();
			process = null;
		}

		private void setInfoList(int index, String info)
		{
			// Remove then insert at the same index replaces one row while keeping alignment with
			// files_list; called from the encode thread, so it runs on the form's thread.
			this.Invoke(new MethodInvoker(delegate
			{
				// Invoke blocks the worker until the row is replaced, so status changes show in
				// the order they are made.
				info_list.Items.RemoveAt(index);
				info_list.Items.Insert(index, info);	
				info_list.Refresh();
			}));
		}	

		/// <summary>
		/// Returns the form's own control rather than a copy, so a caller that changes it must do
		/// so on the form's thread.
		/// </summary>
		public TextBox getOutputTextBox()
		{
			return this.outputFolder_txt;
		}

		/// <summary>
		/// The same dialog that find_btn_Click shows, so a caller sees the last SelectedPath it
		/// set.
		/// </summary>
		public FolderBrowserDialog getFolderDialog()
		{
			return this.output_dlg;
		}

		/// <summary>
		/// Its Maximum is 1000 and Step is 1, set in InitializeComponent; Encoding resets Value to
		/// 0 when a run ends.
		/// </summary>
		public ProgressBar getProgressBar()
		{
			return this.progressBar;
		}
	}
}
