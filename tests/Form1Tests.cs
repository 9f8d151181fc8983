/*
 * Runs Form1 end to end as a user would, pressing its buttons by control name and pumping the
 * message loop after each step so that handlers and timers run. A card is presented by writing its
 * IDm, and optionally its PMm and system codes, to the file that FELICA_STUB_CARD names; it is
 * taken off by deleting that file. Registrations are seeded and checked through items.txt beside
 * the application. Programs that a card starts are counted by scanning /proc for /bin/sleep
 * processes with a given argument, so these tests need Linux. Each test gets a fresh instance,
 * whose constructor and Dispose reset both files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FelicaTest;
using Xunit;

// The stand-in reader, the card file and items.txt are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives Form1 through its own buttons and the stand-in reader (stubs/felica_for_vb.c).
public class Form1Tests : IDisposable
{
	// IDm 01..08, read by Form1 as a little-endian Int64.
	const String CardA = "0102030405060708";
	/// <summary>
	/// Taking bytes 01..08 in reverse gives 0x0807060504030201, which is 578437695752307201.
	/// </summary>
	const String IdA = "578437695752307201";
	/// <summary>
	/// Used only as a different card, read between two reads of CardA.
	/// </summary>
	const String CardB = "1112131415161718";

	readonly String cardFile = Path.Combine(Path.GetTempPath(), "felica_test_card.txt");
	/// <summary>
	/// Form1 is expected to load and save its registrations here, one line per card: the ID, then
	/// the item's fields, separated by tabs.
	/// </summary>
	readonly String itemFile = Application.StartupPath + "\\items.txt";
	/// <summary>
	/// Every window a test opens, so that Dispose can close those still open even when an assertion
	/// failed midway.
	/// </summary>
	readonly List<Form> forms = new List<Form>();

	public Form1Tests()
	{
		// xUnit builds a new instance for each test, so this restores the variable that
		// Connect_WithoutReader_PrintsTheFelicaError clears. Deleting the files makes every test
		// start with no card and no registrations.
		Environment.SetEnvironmentVariable("FELICA_STUB_CARD", cardFile);
		File.Delete(cardFile);
		File.Delete(itemFile);
	}

	public void Dispose()
	{
		// Forms that are already closed are disposed and skipped, and the rest are closed before
		// the files are deleted.
		foreach (Form form in forms)
		{
			if (!form.IsDisposed)
			{
				form.Close();
			}
		}
		File.Delete(cardFile);
		File.Delete(itemFile);
	}

	Form1 Open()
	{
		Form1 form = new Form1();
		forms.Add(form);
		form.Show();
		// Handles the messages that Show queued before the test looks at the controls.
		Application.DoEvents();
		return form;
	}

	/// <summary>
	/// Init comes before Open because Open stays disabled until Init has been pressed.
	/// </summary>
	Form1 Connected()
	{
		Form1 form = Open();
		Click(form, "buttonInit");
		Click(form, "buttonOpen");
		return form;
	}

	void Present(String card)
	{
		File.WriteAllText(cardFile, card);
	}

	void TakeOff()
	{
		File.Delete(cardFile);
	}

	static void Click(Form form, String button)
	{
		((Button)form.Controls[button]).PerformClick();
		// PerformClick raises Click at once; pumping afterwards lets messages the handler queued
		// be handled before the next assertion.
		Application.DoEvents();
	}

	static String Text(Form form, String control)
	{
		return form.Controls[control].Text;
	}

	static Boolean Enabled(Form form, String control)
	{
		return form.Controls[control].Enabled;
	}

	static ListBox Registered(Form form)
	{
		return (ListBox)form.Controls["listBoxRegistedId"];
	}

	static Object[] Ids(Form form)
	{
		// Copies the entries out so that a test can compare the whole list in one Assert.Equal.
		// Each entry is a registered ID as text, or the blank entry that a list with no
		// registrations starts with.
		Object[] ids = new Object[Registered(form).Items.Count];
		Registered(form).Items.CopyTo(ids, 0);
		return ids;
	}

	// Calls a protected On... method of a control, as a user's input would.
	static void Raise(Control control, String method, EventArgs args)
	{
		// On... methods are protected, so only reflection can reach them. The lookup is on
		// typeof(Control), so method must name one declared there, and Invoke still dispatches to
		// the ListBox override.
		typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new Object[] { args });
		Application.DoEvents();
	}

	// Double-clicks the selected registration; act runs on the ItemForm dialog that opens and
	// must close it.
	static void EditSelected(Form form, Action<Form> act)
	{
		// A double-click opens the dialog modally, so Raise does not return until the dialog
		// closes. A WinForms timer ticks inside the dialog's message loop, which is how the test
		// reaches the dialog meanwhile.
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		timer.Interval = 100;
		timer.Tick += delegate
		{
			foreach (Form open in Application.OpenForms)
			{
				if (open is ItemForm && open.Visible)
				{
					// Stopped before act runs, so that a slow act cannot be entered again by the
					// next tick.
					timer.Stop();
					act(open);
					return;
				}
			}
		};
		timer.Start();
		Raise(Registered(form), "OnDoubleClick", EventArgs.Empty);
		// If no dialog opened, Raise has already returned and the timer is disposed without act
		// ever running.
		timer.Dispose();
	}

	static Boolean WaitFor(Func<Boolean> condition)
	{
		// At most 100 checks, 100 ms apart, so it gives up with false after about ten seconds.
		for (int i = 0; i < 100; i++)
		{
			if (condition())
			{
				return true;
			}
			Application.DoEvents();
			Thread.Sleep(100);
		}
		return false;
	}

	// Lets the polling and event threads run for a second.
	static void Pause()
	{
		for (int i = 0; i < 10; i++)
		{
			Application.DoEvents();
			Thread.Sleep(100);
		}
	}

	// How many "/bin/sleep <option>" processes are running.
	static int Running(String option)
	{
		int count = 0;
		// Each process has a numeric entry here. Entries without a readable cmdline throw and are
		// skipped by the catches, as is a process that exits between the listing and the read.
		foreach (String dir in Directory.GetDirectories("/proc"))
		{
			try
			{
				// cmdline holds each argument followed by a NUL, so "/bin/sleep 301" reads as
				// /bin/sleep, NUL, 301, NUL. The exact match keeps 3010 or extra arguments from
				// counting.
				if (File.ReadAllText(dir + "/cmdline") == "/bin/sleep\0" + option + "\0")
				{
					count++;
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
		return count;
	}

	void WriteItemsFile(String line)
	{
		// One registration for CardA. The fields after the ID are name, start program, start
		// options, end program and end options, in the order the saved line in the edit test
		// shows.
		File.WriteAllText(itemFile, IdA + "\t" + line + "\n");
	}

	[Fact]
	public void InitConnectDisconnect_EnableTheButtonsOfEachStep()
	{
		Form1 form = Open();
		Assert.True(Enabled(form, "buttonInit"));
		Assert.False(Enabled(form, "buttonOpen"));

		Click(form, "buttonInit");
		Assert.True(Enabled(form, "buttonOpen"));
		Assert.False(Enabled(form, "buttonRead"));

		Click(form, "buttonOpen");
		Assert.Contains("Pasoriと接続しました.", Text(form, "textBoxDebug"));
		Assert.Contains("FirmWare Version: 1.0", Text(form, "textBoxDebug"));
		Assert.False(Enabled(form, "buttonOpen"));
		Assert.True(Enabled(form, "buttonRead"));
		Assert.True(Enabled(form, "buttonReadStart"));
		Assert.True(Enabled(form, "buttonClose"));

		Click(form, "buttonClose");
		Assert.Contains("Pasoriとの接続を閉じました", Text(form, "textBoxDebug"));
		Assert.True(Enabled(form, "buttonOpen"));
		Assert.False(Enabled(form, "buttonRead"));
		Assert.False(Enabled(form, "buttonClose"));
	}

	[Fact]
	public void Init_ShowsInitMessageVersionAndCopyright()
	{
		Form1 form = Open();
		Click(form, "buttonInit");

		String debug = Text(form, "textBoxDebug");
		Assert.Contains("ライブラリを初期化しました．", debug);
		Assert.Contains("Version: stand-in 1.0", debug);
		Assert.Contains("Copyright: stubs/felica_for_vb.c", debug);
		// No NUL character from the strings the library returns may reach the text box.
		Assert.DoesNotContain("\0", debug);
	}

	[Fact]
	public void Connect_WithoutReader_PrintsTheFelicaError()
	{
		// With the variable unset, no reader is found: Open is expected to fail with the library's
		// error, and the read button stays off.
		Environment.SetEnvironmentVariable("FELICA_STUB_CARD", null);
		Form1 form = Connected();

		String debug = Text(form, "textBoxDebug");
		Assert.Contains("Pasoriを開けませんでした．", debug);
		Assert.Contains("Error:エラー情報は以下のとおりです", debug);
		Assert.Contains("Felica: リーダ・ライタを自動認識できません", debug);
		Assert.False(Enabled(form, "buttonRead"));
	}

	[Fact]
	public void SingleRead_ShowsTheCardAndNoCardStaysSilent()
	{
		Form1 form = Connected();
		// The fields after the IDm are the PMm and the system codes. The expected CardPm,
		// 8603657889541918976, is 0x7766554433221100, the PMm bytes read little-endian like the
		// IDm.
		Present(CardA + " 0011223344556677 FE00 0003");
		Click(form, "buttonRead");

		Assert.Equal(IdA, Text(form, "textBoxId"));
		String debug = Text(form, "textBoxDebug");
		Assert.Contains("CardId: " + IdA, debug);
		Assert.Contains("CardPm: 8603657889541918976", debug);
		Assert.Contains("カード枚数: 1", debug);
		Assert.Contains("System Codes: FE-00-00-03(2)", debug);
		Assert.True(Enabled(form, "buttonRegister"));

		// The reader's "card not found" error prints nothing.
		TakeOff();
		Click(form, "buttonRead");
		Assert.Equal("No Card", Text(form, "textBoxId"));
		Assert.False(Enabled(form, "buttonRegister"));
		Assert.Equal(debug, Text(form, "textBoxDebug"));

		// An IDm whose last byte has the top bit set reads as a negative ID, and is a card all the same.
		Present("01020304050607F8");
		Click(form, "buttonRead");
		// Byte F8 becomes the top byte, and 0xF807060504030201 as a signed Int64 is
		// -574483808854539775.
		Assert.Equal("-574483808854539775", Text(form, "textBoxId"));
		Assert.True(Enabled(form, "buttonRegister"));
	}

	[Fact]
	public void Register_AddsTheIdOnceAndReadingItStartsNothing()
	{
		Form1 form = Connected();
		Present(CardA);
		Click(form, "buttonRead");
		Click(form, "buttonRegister");
		Assert.Equal(new Object[] { IdA }, Ids(form));

		Click(form, "buttonRegister");
		Assert.Contains("Error: IDは既に登録済みです．", Text(form, "textBoxDebug"));
		Assert.Single(Ids(form));

		// The registration has no start program, so reading the card again starts nothing.
		Present(CardB);
		Click(form, "buttonRead");
		Present(CardA);
		Click(form, "buttonRead");
		// Register stays off for a card that is already registered, unlike after the first read
		// above.
		Assert.False(Enabled(form, "buttonRegister"));
		// Gives a start attempt time to fail and print an exception before the check.
		Pause();
		Assert.DoesNotContain("Exception", Text(form, "textBoxDebug"));
	}

	[Fact]
	public void SingleRead_OfARegisteredCard_StartsItsProgramAndNoCardStopsIt()
	{
		// Start program /bin/sleep 301 with no end program; the distinct argument lets Running
		// count exactly this process.
		WriteItemsFile("card\t/bin/sleep\t301\t\t");
		Form1 form = Connected();
		Present(CardA);
		Click(form, "buttonRead");
		Assert.True(WaitFor(() => Running("301") == 1));

		TakeOff();
		Click(form, "buttonRead");
		Assert.True(WaitFor(() => Running("301") == 0));
		Assert.False(form.IsDisposed);
	}

	[Fact]
	public void SingleRead_QuickPairsWithAStartProgramThatCannotStart_LeaveTheWindowOpen()
	{
		WriteItemsFile("card\t/nonexistent/program\t\t\t");
		Form1 form = Connected();
		// Thirty quick present-and-remove pairs check that repeated failed starts neither close
		// the window nor break it.
		for (int i = 0; i < 30; i++)
		{
			Present(CardA);
			Click(form, "buttonRead");
			TakeOff();
			Click(form, "buttonRead");
		}
		Pause();
		Assert.False(form.IsDisposed);
	}

	[Fact]
	public void ContinuousRead_StartsAndStopsTheCardsPrograms()
	{
		// /bin/sleep 302 should run while the card is on, and /bin/sleep 303 while it is off.
		WriteItemsFile("card\t/bin/sleep\t302\t/bin/sleep\t303");
		Form1 form = Connected();
		// What the polling thread prints or shows reaches the boxes on the UI thread alone, which
		// paints them.
		Thread ui = Thread.CurrentThread;
		Boolean changedOnAnotherThread = false;
		// |= keeps the flag set once any change has come from another thread, even if later
		// changes come from this one.
		form.Controls["textBoxDebug"].TextChanged += delegate { changedOnAnotherThread |= Thread.CurrentThread != ui; };
		form.Controls["textBoxId"].TextChanged += delegate { changedOnAnotherThread |= Thread.CurrentThread != ui; };
		Click(form, "buttonReadStart");
		Assert.False(Enabled(form, "buttonReadStart"));
		Assert.True(Enabled(form, "buttonReadStop"));

		Present(CardA);
		// Continuous reading runs without clicks, so the test waits for the ID instead of
		// asserting at once.
		Assert.True(WaitFor(() => Text(form, "textBoxId") == IdA));
		Assert.True(WaitFor(() => Text(form, "textBoxDebug").Contains("CardId: " + IdA)));
		Pause();
		Assert.Equal(1, Running("302"));

		// Each removal and presentation swaps the programs.
		for (int i = 0; i < 10; i++)
		{
			TakeOff();
			// Both counts must hold at the same check, so the wait also rides out the gap where
			// the old program has stopped and the new one has not yet started.
			Assert.True(WaitFor(() => Running("302") == 0 && Running("303") == 1));
			Assert.Equal("No Card", Text(form, "textBoxId"));

			Present(CardA);
			Assert.True(WaitFor(() => Running("303") == 0 && Running("302") == 1));
		}
		Assert.False(changedOnAnotherThread);

		// After stopping, removing the card must change nothing: the ID box still shows the last
		// card after the pause.
		Click(form, "buttonReadStop");
		Assert.True(Enabled(form, "buttonReadStart"));
		TakeOff();
		Pause();
		Assert.Equal(IdA, Text(form, "textBoxId"));

		// Closing the window kills the program that the events started.
		form.Close();
		// This 302 was started by the last presentation in the loop, while continuous reading was
		// on.
		Assert.True(WaitFor(() => Running("302") == 0));
	}

	[Theory]
	[InlineData("/bin/true")]
	[InlineData("/nonexistent/program")]
	public void ContinuousRead_StartProgramThatEndedOrNeverStarted_StillStartsTheRemovalProgram(String program)
	{
		// The start program exits at once or cannot start, and takes no options; the removal
		// program is /bin/sleep 304.
		WriteItemsFile("card\t" + program + "\t\t/bin/sleep\t304");
		Form1 form = Connected();
		Click(form, "buttonReadStart");
		Present(CardA);
		Assert.True(WaitFor(() => Text(form, "textBoxId") == IdA));
		Pause();

		TakeOff();
		Assert.True(WaitFor(() => Running("304") == 1));
		Pause();
		Assert.False(form.IsDisposed);
		Assert.Equal("No Card", Text(form, "textBoxId"));

		Present(CardA);
		// Presenting the card again stops the removal program.
		Assert.True(WaitFor(() => Running("304") == 0));
		Click(form, "buttonReadStop");
	}

	[Fact]
	public void EditDialog_OkIsSavedAndReloadedAndCancelKeepsTheItem()
	{
		Form1 form = Connected();
		// The blank entry that the list starts with is no registration: a double-click opens nothing.
		Registered(form).SelectedIndex = 0;
		Raise(Registered(form), "OnDoubleClick", EventArgs.Empty);
		Assert.Equal(new Object[] { "" }, Ids(form));

		Present(CardA);
		Click(form, "buttonRead");
		Click(form, "buttonRegister");
		// After registering, the blank entry is gone and index 0 is CardA's ID.
		Registered(form).SelectedIndex = 0;
		EditSelected(form, dialog =>
		{
			dialog.Controls["textBoxName"].Text = "card";
			dialog.Controls["textBoxProgramStart"].Text = "/bin/echo";
			dialog.Controls["textBoxOptionsStart"].Text = "a&b";
			dialog.Controls["textBoxProgramEnd"].Text = "/bin/sleep";
			dialog.Controls["textBoxOptionsEnd"].Text = "5";
			((Button)dialog.Controls["buttonOk"]).PerformClick();
		});
		// Closing the window is what writes items.txt, so the file is read only after Close.
		form.Close();
		String saved = IdA + "\tcard\t/bin/echo\ta&b\t/bin/sleep\t5";
		Assert.Equal(new String[] { saved }, File.ReadAllLines(itemFile));

		form = Open();
		Assert.Equal(new Object[] { IdA }, Ids(form));
		Registered(form).SelectedIndex = 0;
		String[] shown = null;
		EditSelected(form, dialog =>
		{
			shown = new String[] { dialog.Controls["textBoxName"].Text, dialog.Controls["textBoxProgramStart"].Text,
				dialog.Controls["textBoxOptionsStart"].Text, dialog.Controls["textBoxProgramEnd"].Text, dialog.Controls["textBoxOptionsEnd"].Text };
			dialog.Controls["textBoxName"].Text = "changed";
			dialog.Controls["textBoxOptionsStart"].Text = "c";
			((Button)dialog.Controls["buttonCancel"]).PerformClick();
		});
		// The values reloaded from the file reach the dialog unchanged, and the edits made before
		// Cancel are not saved.
		Assert.Equal(new String[] { "card", "/bin/echo", "a&b", "/bin/sleep", "5" }, shown);
		form.Close();
		Assert.Equal(new String[] { saved }, File.ReadAllLines(itemFile));
	}

	[Fact]
	public void DeleteKey_RemovesTheRegistrationSoThatItIsNotSaved()
	{
		// The blank entry that the list starts with is no registration and stays.
		Form1 form = Open();
		Registered(form).SelectedIndex = 0;
		Raise(Registered(form), "OnKeyDown", new KeyEventArgs(Keys.Delete));
		Assert.Equal(new Object[] { "" }, Ids(form));
		form.Close();

		WriteItemsFile("card\t\t\t\t");
		form = Open();
		Registered(form).SelectedIndex = 0;
		Raise(Registered(form), "OnKeyDown", new KeyEventArgs(Keys.Delete));
		// Deleting the only registration leaves the list empty, without the blank entry coming
		// back.
		Assert.Empty(Ids(form));

		form.Close();
		// Saving an empty list leaves a file with no lines, so the old registration is gone.
		Assert.Empty(File.ReadAllLines(itemFile));
	}
}
