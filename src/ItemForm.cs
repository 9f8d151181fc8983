/*
 * Shows one Item in a fixed-size dialog and writes the edits back into that same object. The
 * constructor copies each field into a text box, joining each options array into one line with the
 * item's separator. The OK handler splits those lines again and assigns every field but the ID.
 * Both buttons close the dialog through their DialogResult, and Cancel runs no code of its own, so
 * the dialog's result tells OK from Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FelicaTest
{
	//---------------------------------------------------------------
	// 登録項目の編集ダイアログ
	//---------------------------------------------------------------
	public class ItemForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// The item is edited in place, and only when OK is pressed.
		/// </summary>
		private Item item;

		private System.Windows.Forms.Label labelId;
		private System.Windows.Forms.Label labelName;
		private System.Windows.Forms.Label labelProgramStart;
		private System.Windows.Forms.Label labelOptionsStart;
		private System.Windows.Forms.Label labelProgramEnd;
		private System.Windows.Forms.Label labelOptionsEnd;
		private System.Windows.Forms.TextBox textBoxName;
		private System.Windows.Forms.TextBox textBoxProgramStart;
		private System.Windows.Forms.TextBox textBoxOptionsStart;
		private System.Windows.Forms.TextBox textBoxProgramEnd;
		private System.Windows.Forms.TextBox textBoxOptionsEnd;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;

		//---------------------------------------------------------------
		// Designer
		//---------------------------------------------------------------
		#region Windows フォーム デザイナで生成されたコード
		private void InitializeComponent()
		{
			this.labelId = new System.Windows.Forms.Label();
			this.labelName = new System.Windows.Forms.Label();
			this.labelProgramStart = new System.Windows.Forms.Label();
			this.labelOptionsStart = new System.Windows.Forms.Label();
			this.labelProgramEnd = new System.Windows.Forms.Label();
			this.labelOptionsEnd = new System.Windows.Forms.Label();
			this.textBoxName = new System.Windows.Forms.TextBox();
			this.textBoxProgramStart = new System.Windows.Forms.TextBox();
			this.textBoxOptionsStart = new System.Windows.Forms.TextBox();
			this.textBoxProgramEnd = new System.Windows.Forms.TextBox();
			this.textBoxOptionsEnd = new System.Windows.Forms.TextBox();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelId
			// 
			this.labelId.Location = new System.Drawing.Point(8, 8);
			this.labelId.Name = "labelId";
			this.labelId.Size = new System.Drawing.Size(376, 16);
			this.labelId.TabIndex = 0;
			// 
			// labelName
			// 
			this.labelName.Location = new System.Drawing.Point(8, 36);
			this.labelName.Name = "labelName";
			this.labelName.Size = new System.Drawing.Size(104, 16);
			this.labelName.TabIndex = 1;
			this.labelName.Text = "名称";
			// 
			// textBoxName
			// 
			this.textBoxName.Location = new System.Drawing.Point(120, 32);
			this.textBoxName.Name = "textBoxName";
			this.textBoxName.Size = new System.Drawing.Size(264, 19);
			this.textBoxName.TabIndex = 2;
			// 
			// labelProgramStart
			// 
			this.labelProgramStart.Location = new System.Drawing.Point(8, 64);
			this.labelProgramStart.Name = "labelProgramStart";
			this.labelProgramStart.Size = new System.Drawing.Size(104, 16);
			this.labelProgramStart.TabIndex = 3;
			this.labelProgramStart.Text = "起動時プログラム";
			// 
			// textBoxProgramStart
			// 
			this.textBoxProgramStart.Location = new System.Drawing.Point(120, 60);
			this.textBoxProgramStart.Name = "textBoxProgramStart";
			this.textBoxProgramStart.Size = new System.Drawing.Size(264, 19);
			this.textBoxProgramStart.TabIndex = 4;
			// 
			// labelOptionsStart
			// 
			this.labelOptionsStart.Location = new System.Drawing.Point(8, 92);
			this.labelOptionsStart.Name = "labelOptionsStart";
			this.labelOptionsStart.Size = new System.Drawing.Size(104, 16);
			this.labelOptionsStart.TabIndex = 5;
			this.labelOptionsStart.Text = "起動時オプション";
			// 
			// textBoxOptionsStart
			// 
			this.textBoxOptionsStart.Location = new System.Drawing.Point(120, 88);
			this.textBoxOptionsStart.Name = "textBoxOptionsStart";
			this.textBoxOptionsStart.Size = new System.Drawing.Size(264, 19);
			this.textBoxOptionsStart.TabIndex = 6;
			// 
			// labelProgramEnd
			// 
			this.labelProgramEnd.Location = new System.Drawing.Point(8, 120);
			this.labelProgramEnd.Name = "labelProgramEnd";
			this.labelProgramEnd.Size = new System.Drawing.Size(104, 16);
			this.labelProgramEnd.TabIndex = 7;
			this.labelProgramEnd.Text = "終了時プログラム";
			// 
			// textBoxProgramEnd
			// 
			this.textBoxProgramEnd.Location = new System.Drawing.Point(120, 116);
			this.textBoxProgramEnd.Name = "textBoxProgramEnd";
			this.textBoxProgramEnd.Size = new System.Drawing.Size(264, 19);
			this.textBoxProgramEnd.TabIndex = 8;
			// 
			// labelOptionsEnd
			// 
			this.labelOptionsEnd.Location = new System.Drawing.Point(8, 148);
			this.labelOptionsEnd.Name = "labelOptionsEnd";
			this.labelOptionsEnd.Size = new System.Drawing.Size(104, 16);
			this.labelOptionsEnd.TabIndex = 9;
			this.labelOptionsEnd.Text = "終了時オプション";
			// 
			// textBoxOptionsEnd
			// 
			this.textBoxOptionsEnd.Location = new System.Drawing.Point(120, 144);
			this.textBoxOptionsEnd.Name = "textBoxOptionsEnd";
			this.textBoxOptionsEnd.Size = new System.Drawing.Size(264, 19);
			this.textBoxOptionsEnd.TabIndex = 10;
			// 
			// buttonOk
			// 
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOk.Location = new System.Drawing.Point(216, 176);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.TabIndex = 11;
			this.buttonOk.Text = "OK";
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(304, 176);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = 12;
			this.buttonCancel.Text = "キャンセル";
			// 
			// ItemForm
			// 
			this.AcceptButton = this.buttonOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(392, 208);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.textBoxOptionsEnd);
			this.Controls.Add(this.labelOptionsEnd);
			this.Controls.Add(this.textBoxProgramEnd);
			this.Controls.Add(this.labelProgramEnd);
			this.Controls.Add(this.textBoxOptionsStart);
			this.Controls.Add(this.labelOptionsStart);
			this.Controls.Add(this.textBoxProgramStart);
			this.Controls.Add(this.labelProgramStart);
			this.Controls.Add(this.textBoxName);
			this.Controls.Add(this.labelName);
			this.Controls.Add(this.labelId);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ItemForm";
			this.Text = "登録項目の編集";
			this.ResumeLayout(false);

		}
		#endregion

		//---------------------------------------------------------------
		// コンストラクタ
		//---------------------------------------------------------------
		public ItemForm(Item item)
		{
			// Must come first, because the controls filled in below are null until
			// InitializeComponent creates them.
			InitializeComponent();

			this.item = item;
			// The ID appears only in a label, so the dialog never changes it.
			labelId.Text = "ID: " + item.id;
			textBoxName.Text = item.name;
			textBoxProgramStart.Text = item.programStart;
			// Joining here and splitting on OK round-trip: with separator '&', options {"a", "b"}
			// show as a&b and split back into two. An option that itself contains the separator
			// comes back as two options.
			textBoxOptionsStart.Text = String.Join(item.separator.ToString(), item.optionsStart);
			textBoxProgramEnd.Text = item.programEnd;
			textBoxOptionsEnd.Text = String.Join(item.separator.ToString(), item.optionsEnd);
		}

		//---------------------------------------------------------------
		// OKボタンイベント
		//---------------------------------------------------------------
		private void buttonOk_Click(object sender, System.EventArgs e)
		{
			// Options are split as the Item constructor splits them.
			item.name = textBoxName.Text;
			item.programStart = textBoxProgramStart.Text;
			item.optionsStart = textBoxOptionsStart.Text.Split(item.separator);
			item.programEnd = textBoxProgramEnd.Text;
			item.optionsEnd = textBoxOptionsEnd.Text.Split(item.separator);
		}
	}
}
