/*
 * Drives a contactless card reader through a native library from one Windows Forms window, and
 * starts external programs when registered cards appear and leave. The buttons must be used in
 * order: initialize the library, open the reader, then poll once or start a background polling
 * thread. ChangeComponentState enables only the buttons that fit each step. Each poll gives a card
 * ID as a long, which is looked up in itemHolder; that table is loaded from items.txt, saved back
 * to it, and edited through the ID list. The polling thread and the button handlers share
 * currentProgram, currentOptions, the event flags and removedEventId with an event worker thread,
 * which starts one program and kills it when aborted.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace FelicaTest
{
	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Pause in milliseconds between polls of the continuous reader thread, so an empty reader
		/// is queried about four times a second.
		/// </summary>
		private const Int32 RxIntervalTime = 250;
		/// <summary>
		/// Joins a card's option strings in items.txt and is also passed to every Item constructor;
		/// for example, the options "-a" and "b" are stored as "-a&amp;b".
		/// </summary>
		private const Char Separator = '&';

		/// <summary>
		/// The current button state; only ChangeComponentState writes it and switches on it.
		/// </summary>
		private Modes mode = Modes.None;
		/// <summary>
		/// Holds the continuous polling thread while it runs and is null otherwise; StartThread and
		/// StopThread test it, so at most one polling thread exists.
		/// </summary>
		private Thread rxThread = null;

		/// <summary>
		/// Maps a card ID, boxed as a long, to its Item. Lookups must also use a long, because a
		/// string or an int with the same digits is a different key; this is why the handlers parse
		/// the list's text with long.Parse before they touch the table.
		/// </summary>
		private Hashtable itemHolder = new Hashtable();
		/// <summary>
		/// ID of the last registered card that has a start or end program; when the reader becomes
		/// empty, PollingWorker uses it to find which start program to stop and which end program
		/// to launch.
		/// </summary>
		private long removedEventId;

		/// <summary>
		/// Kept beside the executable; LoadItems reads it at startup and SaveItems overwrites it in
		/// Dispose.
		/// </summary>
		private string itemFileName = Application.StartupPath + "\\items.txt";

		/// <summary>
		/// Debug log; PrintMessage puts each new message at the top.
		/// </summary>
		private System.Windows.Forms.TextBox textBoxDebug;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Button buttonInit;
		private System.Windows.Forms.Button buttonOpen;
		private System.Windows.Forms.Button buttonClose;
		private System.Windows.Forms.Button buttonRead;
		private System.Windows.Forms.Button buttonReadStart;
		/// <summary>
		/// Besides showing the card, this text is what Polling compares a fresh read against to
		/// decide that the same card is still present, so "No Card" here makes the next card count
		/// as new.
		/// </summary>
		private System.Windows.Forms.TextBox textBoxId;
		private System.Windows.Forms.Label labelId;
		private System.Windows.Forms.Label labelRegistedId;
		/// <summary>
		/// Enabled by the polling code only while an unregistered card is shown.
		/// </summary>
		private System.Windows.Forms.Button buttonRegister;
		/// <summary>
		/// Holds the registered IDs as decimal strings that parse to the keys of itemHolder; it
		/// starts with one empty entry, which the first registration replaces.
		/// </summary>
		private System.Windows.Forms.ListBox listBoxRegistedId;
		private System.Windows.Forms.Button buttonReadStop;

		//-------------------------------------------------------
		// イベント発生関係
		//-------------------------------------------------------
		private Process extProcess = null;
		/// <summary>
		/// The event worker thread, or null when none runs; DealEvent starts a new worker only when
		/// this is null, so only one external program runs at a time.
		/// </summary>
		private Thread extThread = null;
		/// <summary>
		/// The worker only tests this for null; the program it starts comes from currentProgram and
		/// currentOptions, so those must be set before DealEvent is called with an item.
		/// </summary>
		private Item eventItem = null;
		/// <summary>
		/// True from the launch of a card's start program until the reader is seen empty and that
		/// program is stopped.
		/// </summary>
		private Boolean eventWorkingStart = false;
		/// <summary>
		/// True from the launch of an end program until the next card is read and that program is
		/// stopped.
		/// </summary>
		private Boolean eventWorkingEnd = false;
		/// <summary>
		/// Program path and argument list for the next worker; PollingWorker and buttonRead_Click
		/// set both just before calling DealEvent.
		/// </summary>
		private String currentProgram = "";
		private String[] currentOptions = null;

		//-------------------------------------------------------
		// DllImport
		//-------------------------------------------------------
		[DllImport("felica_for_vb",EntryPoint="initialize_library",SetLastError=true)]
		private static extern Boolean initialize_library();

		[DllImport("felica_for_vb",EntryPoint="dispose_library",SetLastError=true)]
		private static extern Boolean dispose_library();

		/// <summary>
		/// This entry and the other pointer-taking ones write into memory that the caller pins with
		/// fixed for the length of the call.
		/// </summary>
		[DllImport("felica_for_vb",EntryPoint="get_version_information",SetLastError=true)]
		private static extern unsafe Boolean get_version_information(Byte* version_information);

		[DllImport("felica_for_vb",EntryPoint="get_version_number",SetLastError=true)]
		private static extern Boolean get_version_number(ref UInt64 version_number);

		[DllImport("felica_for_vb",EntryPoint="get_copyright_information",SetLastError=true)]
		private static extern unsafe Boolean get_copyright_information(Byte* copyright_information);

		/// <summary>
		/// Tries to find and open a reader; OpenReaderWriterAuto confirms the outcome with
		/// reader_writer_is_open.
		/// </summary>
		[DllImport("felica_for_vb",EntryPoint="open_reader_writer_auto",SetLastError=true)]
		private static extern Boolean open_reader_writer_auto();

		[DllImport("felica_for_vb",EntryPoint="reader_writer_is_open",SetLastError=true)]
		private static extern Boolean reader_writer_is_open(ref Boolean open_flag);

		[DllImport("felica_for_vb",EntryPoint="close_reader_writer",SetLastError=true)]
		private static extern Boolean close_reader_writer();

		/// <summary>
		/// Reports the last failure as two codes, one from the library layer (FelicaErrors) and one
		/// from the reader layer (FelicaRWErrors); PrintError reads them after a call returns
		/// false.
		/// </summary>
		[DllImport("felica_for_vb",EntryPoint="get_last_error_types",SetLastError=true)]
		private static extern Boolean get_last_error_types(ref Int32 error_type, ref Int32 rw_error_type);

		[DllImport("felica_for_vb",EntryPoint="rw_set_plugins_home_directory",SetLastError=true)]
		private static extern Boolean rw_set_plugins_home_directory(String plugins_home_directory);

		[DllImport("felica_for_vb",EntryPoint="rw_initialize_plugins",SetLastError=true)]
		private static extern Boolean rw_initialize_plugins();

		[DllImport("felica_for_vb",EntryPoint="rw_get_active_plugin_list",SetLastError=true)]
		private static extern unsafe Boolean rw_get_active_plugin_list(Byte* active_plugin_list);

		/// <summary>
		/// Takes a 2-byte system code and a time slot, and writes the number of cards found plus a
		/// card's 8-byte IDm and 8-byte PMm into the caller's buffers.
		/// </summary>
		[DllImport("felica_for_vb",EntryPoint="rw_polling",SetLastError=true)]
		private static extern unsafe Boolean rw_polling(Byte* system_code,Byte time_slot,ref Byte number_of_cards,
														Byte* card_idm,Byte* card_pmm);

		[DllImport("felica_for_vb",EntryPoint="rw_get_last_card_information",SetLastError=true)]
		private static extern unsafe Boolean rw_get_last_card_information(Byte card_index, Byte* card_idm, Byte* card_pmm);

		/// <summary>
		/// Takes an 8-byte IDm and writes the number of system codes and the codes themselves, two
		/// bytes each, into the list buffer.
		/// </summary>
		[DllImport("felica_for_vb",EntryPoint="rw_request_system_code",SetLastError=true)]
		private static extern unsafe Boolean rw_request_system_code(Byte* card_idm, ref Byte number_of_system_codes, Byte* system_code_list);

		/// <summary>
		/// Writes a 2-byte version for the module number it is given.
		/// </summary>
		[DllImport("felica_for_vb",EntryPoint="rw_check_firmware_version",SetLastError=true)]
		private static extern unsafe Boolean rw_check_firmware_version(Byte module_number, Byte* module_version);

		//-------------------------------------------------------
		// クラス定義
		//-------------------------------------------------------
		private class FelicaErrors
		{
			/// <summary>
			/// Codes returned in the first out-parameter of get_last_error_types, numbered 1000 to
			/// 1062; GetFelicaErrorMessage turns them into text, and the values must match the ones
			/// the native library returns.
			/// </summary>
			internal const Int32 FELICA_ERROR_NOT_OCCURRED = 1000;
			internal const Int32 FELICA_UNKNOWN_ERROR = 1001;
			internal const Int32 FELICA_ILLEGAL_ARGUMENT = 1002;
			internal const Int32 FELICA_MEMORY_ALLOCATION_ERROR = 1003;
			internal const Int32 FELICA_THREAD_CREATION_ERROR = 1004;
			internal const Int32 FELICA_LIBRARY_NOT_INITIALIZED = 1005;
			internal const Int32 FELICA_LIBRARY_ALREADY = 1006;
			internal const Int32 FELICA_INVALID_FILE_NAME = 1007;
			internal const Int32 FELICA_FILE_NOT_FOUND = 1008;
			internal const Int32 FELICA_FILE_OPEN_ERROR = 1009;
			internal const Int32 FELICA_FILE_NOT_OPENED = 1010;
			internal const Int32 FELICA_FILE_ALREADY_OPENED = 1011;
			internal const Int32 FELICA_INVALID_DIRECTORY_NAME = 1012;
			internal const Int32 FELICA_DIRECTORY_NOT_FOUND = 1013;
			internal const Int32 FELICA_DIRECTORY_OPEN_ERROR = 1014;
			internal const Int32 FELICA_DIRECTORY_NOT_OPENED = 1015;
			internal const Int32 FELICA_DIRECTORY_ALREADY_OPENED = 1016;
			internal const Int32 FELICA_INVALID_COMMUNICATIONS_PORT_NAME = 1017;
			internal const Int32 FELICA_COMMUNICATIONS_PORT_NOT_FOUND = 1018;
			internal const Int32 FELICA_COMMUNICATIONS_PORT_OPEN_ERORR = 1019;
			internal const Int32 FELICA_COMMUNICATIONS_PORT_NOT_OPENED = 1020;
			internal const Int32 FELICA_COMMUNICATIONS_PORT_ALREADY_OPENED = 1021;
			internal const Int32 FELICA_INVALID_TIME_OUT = 1022;
			internal const Int32 FELICA_INVALID_BAUD_RATE = 1023;
			internal const Int32 FELICA_INVALID_RETRY_COUNT = 1024;
			internal const Int32 FELICA_READER_WRITER_CONTROL_LIBRARY_NOT_FOUND = 1025;
			internal const Int32 FELICA_READER_WRITER_CONTROL_LIBRARY_LOAD_ERROR = 1026;
			internal const Int32 FELICA_READER_WRITER_OPEN_ERROR = 1027;
			internal const Int32 FELICA_READER_WRITER_OPEN_AUTO_ERROR = 1028;
			internal const Int32 FELICA_READER_WRITER_NOT_OPENED = 1029;
			internal const Int32 FELICA_READER_WRITER_ALREADY_OPENED = 1030;
			internal const Int32 FELICA_READER_WRITER_RECONNECT_ERROR = 1031;
			internal const Int32 FELICA_MESSAGE_OF_CARD_FIND_REGISTRATION_ERROR = 1032;
			internal const Int32 FELICA_MESSAGE_OF_CARD_LOSS_REGISTRATION_ERROR = 1033;
			internal const Int32 FELICA_CALL_BACK_PARAMETERS_NOT_SETTED = 1034;
			internal const Int32 FELICA_SUCCESSIVE_POLLING_FOR_CALL_BACK_NOT_STARTED = 1035;
			internal const Int32 FELICA_POLLING_ERROR = 1036;
			internal const Int32 FELICA_REQUEST_RESPONSE_ERROR = 1037;
			internal const Int32 FELICA_REQUEST_SERVICE_ERROR = 1038;
			internal const Int32 FELICA_MUTUAL_AUTHENTICATION_ERROR = 1039;
			internal const Int32 FELICA_READ_BLOCK_ERROR = 1040;
			internal const Int32 FELICA_WRITE_BLOCK_ERROR = 1041;
			internal const Int32 FELICA_READ_BLOCK_WITHOUT_ENCRYPTION_ERROR = 1042;
			internal const Int32 FELICA_WRITE_BLOCK_WIHTOUT_ENCRYPTION_ERROR = 1043;
			internal const Int32 FELICA_DUMB_ERROR = 1044;
			internal const Int32 FELICA_MAKE_ACCESS_KEYS_ERROR = 1045;
			internal const Int32 FELICA_CARD_INFORMATION_NOT_FOUND = 1046;
			internal const Int32 FELICA_CARD_INFORMATION_ACCESS_ERROR = 1047;
			internal const Int32 FELICA_INVALID_CARD_INDEX = 1048;
			internal const Int32 FELICA_CARD_IDM_UNMATCHED = 1049;
			internal const Int32 FELICA_MUTUAL_AUTHENTICATION_NOT_DONE = 1050;
			internal const Int32 FELICA_ILLEGAL_SERVICE_SETTED = 1051;
			internal const Int32 FELICA_BLOCK_LIST_GENERATION_ERROR = 1052;
			internal const Int32 FELICA_ACCESS_LIBRARY_FUNCTION_ERROR = 1053;
			internal const Int32 FELICA_EXCHANGE_KEY_ERROR = 1054;
			internal const Int32 FELICA_SUCCESSIVE_POLLING_FOR_CALL_BACK_ALREADY_STARTED = 1055;
			internal const Int32 FELICA_MESSAGE_OF_READER_WRITER_CONNECT_REGISTRATION_ERROR = 1056;
			internal const Int32 FELICA_MESSAGE_OF_READER_WRITER_PULLOUT_REGISTRATION_ERROR = 1057;
			internal const Int32 FELICA_PLUG_AND_PLAY_WATCH_FOR_CALL_BACK_NOT_STARTED = 1058;
			internal const Int32 FELICA_PLUG_AND_PLAY_WATCH_FOR_CALL_BACK_ALREADY_STARTED = 1059;
			internal const Int32 FELICA_API_NOT_IMPLEMENTED_FOR_THIS_PLATHOME = 1060;
			internal const Int32 FELICA_REQUEST_SYSTEM_CODE_ERROR = 1061;
			internal const Int32 FELICA_SEARCH_SERVICE_CODE_ERROR = 1062;


		}

		/// <summary>
		/// Codes returned in the second out-parameter of get_last_error_types, numbered 100 to 175
		/// and turned into text by GetFelicaRwErrorMessage.
		/// </summary>
		private class FelicaRWErrors
		{
			internal const Int32 RW_ERROR_NOT_OCCURRED = 100;
			internal const Int32 RW_UNKNOWN_ERROR = 101;
			internal const Int32 RW_ILLEGAL_ARGUMENT = 102;
			internal const Int32 RW_MEMORY_ALLOCATION_ERROR = 103;
			internal const Int32 RW_THREAD_CREATION_ERROR = 104;
			internal const Int32 RW_LIBRARY_NOT_INITIALIZED = 105 ;
			internal const Int32 RW_LIBRARY_ALREADY_INITIALIZED = 106;
			internal const Int32 RW_INVALID_FILE_NAME = 107;
			internal const Int32 RW_FILE_NOT_FOUND= 108;
			internal const Int32 RW_FILE_OPEN_ERROR = 109;
			internal const Int32 RW_FILE_NOT_OPENED = 110;
			internal const Int32 RW_FILE_ALREADY_OPENED = 111;
			internal const Int32 RW_INVALID_DIRECTORY_NAME = 112;
			internal const Int32 RW_DIRECTORY_NOT_FOUND= 113;
			internal const Int32 RW_DIRECTORY_OPEN_ERROR = 114;
			internal const Int32 RW_DIRECTORY_NOT_OPENED = 115;
			internal const Int32 RW_DIRECTORY_ALREADY_OPENED = 116;
			internal const Int32 RW_INVALID_COMMUNICATIONS_PORT_NAME = 117;
			internal const Int32 RW_COMMUNICATIONS_PORT_NOT_FOUND= 118;
			internal const Int32 RW_COMMUNICATIONS_PORT_OPEN_ERORR = 119;
			internal const Int32 RW_COMMUNICATIONS_PORT_NOT_OPENED = 120;
			internal const Int32 RW_COMMUNICATIONS_PORT_ALREADY_OPENED = 121;
			internal const Int32 RW_INVALID_TIME_OUT = 122;
			internal const Int32 RW_INVALID_BAUD_RATE = 123;
			internal const Int32 RW_PLUGINS_HOME_DIRECTORY_NOT_SETTED = 124;
			internal const Int32 RW_PLUGINS_HOME_DIRECTORY_NOT_FOUND = 125;
			internal const Int32 RW_PLUGINS_INITIALIZE_ERROR = 126;
			internal const Int32 RW_PLUGIN_NOT_FOUND = 127;
			internal const Int32 RW_COMMAND_PLUGIN_NOT_FOUND = 128;
			internal const Int32 RW_DEVICE_PLUGIN_NOT_FOUND = 129;
			internal const Int32 RW_SECURITY_PLUGIN_NOT_FOUND = 130;
			internal const Int32 RW_TABLE_ACCESS_ERROR = 131 ;
			internal const Int32 RW_COMMAND_NOT_FOUND = 132;
			internal const Int32 RW_SCRIPT_EXECUTION_ERROR = 133;
			internal const Int32 RW_COMMUNICATIONS_PORT_INITIALIZE_ERROR= 134;
			internal const Int32 RW_COMMUNICATIONAS_PORT_SET_TIME_OUT_ERROR = 135;
			internal const Int32 RW_ILLEGAL_COMMUNICATIONS_PORT_STATUS = 136;
			internal const Int32 RW_COMMUNICATIONS_PORT_MASKING_ERROR = 137;
			internal const Int32 RW_COMMUNICATIONAS_PORT_PURGING_ERROR = 138;
			internal const Int32 RW_PLAIN_DATA_LOAD_ERROR = 139;
			internal const Int32 RW_PLAIN_DATA_SAVE_ERROR = 140;
			internal const Int32 RW_CIPHER_DATA_LOAD_ERROR = 141;
			internal const Int32 RW_CIPHER_DATA_SAVE_ERROR = 142;
			internal const Int32 RW_RANDOM_NUMBER_NOT_SETTED = 143;
			internal const Int32 RW_TRANSACTION_ID_NOT_SETTED = 144;
			internal const Int32 RW_TRANSACTION_KEY_ACCESS_ERROR = 145;
			internal const Int32 RW_ILLEGAL_TRANSACTION_KEY = 146;
			internal const Int32 RW_COMMUNICATIONS_PARITY_ERROR = 147;
			internal const Int32 RW_NAK_RECEIVED = 148;
			internal const Int32 RW_SYNTAX_ERROR = 149;
			internal const Int32 RW_ILLEGAL_PACKET_RECEIVED = 150;
			internal const Int32 RW_SESSION_COUNT_OVER = 151;
			internal const Int32 RW_RESPONSE_PACKET_NOT_RECEIVED = 152;
			internal const Int32 RW_DATA_SENDING_ERROR = 153;
			internal const Int32 RW_DATA_SENDING_TIME_OUT = 154;
			internal const Int32 RW_DATA_RECEIVING_ERROR = 155 ;
			internal const Int32 RW_DATA_RECEIVING_TIME_OUT = 156;
			internal const Int32 RW_CARD_NOT_FOUND = 157;
			internal const Int32 RW_INVALID_CARD_INDEX = 158 ;
			internal const Int32 RW_CARD_STATUS_FLAG_ERROR = 159;
			internal const Int32 RW_DUMB_RESPONSE_PACKET_NOT_RECEIVED = 160;
			internal const Int32 RW_USER_KEY_ERROR = 161;
			internal const Int32 RW_USER_KEY_EXPIRATION = 162;
			internal const Int32 RW_CALL_BACK_PARAMETERS_NOT_SETTED = 163;
			internal const Int32 RW_MESSAGE_OF_READER_WRITER_CONNECT_REGISTRATION_ERROR = 164;
			internal const Int32 RW_MESSAGE_OF_READER_WRITER_PULLOUT_REGISTRATION_ERROR = 165;
			internal const Int32 RW_PLUG_AND_PLAY_WATCH_FOR_CALL_BACK_NOT_STARTED = 166;
			internal const Int32 RW_PLUG_AND_PLAY_WATCH_FOR_CALL_BACK_ALREADY_STARTED = 167;
			internal const Int32 RW_WINDOW_CLASS_OF_PLUG_AND_PLAY_REGISTRATION_ERROR = 168;
			internal const Int32 RW_WINDOW_OF_PLUG_AND_PLAY_CREATE_ERROR = 169;
			internal const Int32 RW_GUID_DEVICE_INFORMATION_SET_ERROR = 170;
			internal const Int32 RW_GUID_INTERFACE_DATA_ERROR = 171;
			internal const Int32 RW_GUID_SYMBOLIC_DATA_ERROR = 172;
			internal const Int32 RW_API_NOT_IMPLEMENTED_FOR_THIS_PLATHOME = 173;
			internal const Int32 RW_REQUEST_SYSTEM_CODE_ERROR = 174;
			internal const Int32 RW_SEARCH_SERVICE_CODE_ERROR = 175;


		}

		/// <summary>
		/// Stops the event worker when given null and starts one when given an item. A start
		/// request while a worker exists does nothing, and so does a stop request while none
		/// exists. Because the worker reads currentProgram and currentOptions, a caller must fill
		/// them in first.
		/// </summary>
		private void DealEvent(Item item)
		{
			if( item == null && extThread != null )
			{
				// The abort breaks into the worker's sleep loop, and Join waits until the worker's
				// finally block has asked its program to end, so a new worker may be started once
				// this returns.
				extThread.Abort();
				extThread.Join();

				extThread = null;
			}
			else if( item != null && extThread == null )
			{
				eventItem = item;
				// The field is set before the thread runs, so any DealEvent that follows sees that
				// a worker is in place.
				extThread = new Thread(new ThreadStart(this.DealEventWorker));
				extThread.Start();
			}
		}

		/// <summary>
		/// Runs on the event worker thread: it starts the program, then sleeps in a loop until
		/// DealEvent, Dispose or an exception ends it.
		/// </summary>
		private void DealEventWorker()
		{
			try
			{
				if( eventItem != null )
				{
					extProcess = new Process();

					extProcess.EnableRaisingEvents = false;
					extProcess.StartInfo.FileName = currentProgram;
					// With the shell off, FileName must name an executable, which is started
					// directly rather than opened through a file association.
					extProcess.StartInfo.UseShellExecute = false;

					// Each option is added after a space, so the options "-a" and "b" give the
					// argument string " -a b"; a null currentOptions makes foreach throw, and the
					// general catch prints that.
					foreach( String option in currentOptions )
					{
						extProcess.StartInfo.Arguments = extProcess.StartInfo.Arguments + " " + option;
					}
					// An abort waits until a finally block has run, so it cannot land inside Start
					// and leave a started program that the finally below does not see.
					try
					{
					}
					finally
					{
						extProcess.Start();
					}
				}

				// The loop has no exit of its own; the worker ends only through an abort or an
				// exception, and both paths reach the finally block.
				while(true)
				{
					Thread.Sleep(100);
				}
			}
			catch(ThreadAbortException)
			{
			}
			catch(Exception e)
			{
				// For example, a program path that cannot be started makes Start throw; the text
				// is logged here and the finally block still runs.
				PrintMessage(e.ToString());
			}
			finally
			{
				// Kill is reached on abort as well as on error, so the external program's lifetime
				// follows the worker's. The abort can land before Start or inside this catch, and
				// HasExited and Kill throw on a program that never started or has just ended, so
				// such a program is left alone. The next event makes a new Process, so this one's
				// handle is released here.
				if( extProcess != null )
				{
					try
					{
						if( !extProcess.HasExited )
						{
							extProcess.Kill();
						}
					}
					catch(InvalidOperationException)
					{
					}
					extProcess.Dispose();
					extProcess = null;
				}

				extThread.Abort();
				extThread = null;
			}
		}

		//---------------------------------------------------------------
		// FeliCa Wrapperの初期化
		//---------------------------------------------------------------
		private Boolean InitLibrary()
		{
			Boolean ok = false;

			// This must succeed before any other library call; on failure the library's error
			// codes are printed, and the false result stops buttonInit_Click from going further.
			ok = initialize_library();
			if ( !ok )
			{
				PrintMessage("Error: ライブラリの初期化に失敗しました．");
				PrintError();
				return false;
			}

			PrintMessage("ライブラリを初期化しました．");
			return true;

		}

		//---------------------------------------------------------------
		// FeliCa Wrapper の終了
		//---------------------------------------------------------------
		private Boolean DisposeLibrary()
		{
			Boolean ok = false;

			// The result of closing the reader is ignored, so a reader that was never open, or a
			// failed close, does not stop the library from being released; buttonInit_Click relies
			// on this to reset from any state.
			close_reader_writer();

			ok = dispose_library();
			return ok;
		}

		//---------------------------------------------------------------
		// FeliCa Wrapperのバージョン情報を取得
		//---------------------------------------------------------------
		private unsafe Boolean GetLibraryVersion()
		{
			Boolean ok = false;
			// The library gets a pointer with no length, so the text must fit in these 40 bytes;
			// the trailing zeros are trimmed, since the debug box ends its text at a NUL.
			Byte[] bytes = new Byte[40];

			fixed( Byte* p = &bytes[0] )
			{
				ok = get_version_information(p);
			}

			if (!ok )
			{
				PrintMessage("Error: Version番号の取得に失敗しました．");
				PrintError();
				return false;
			}

			PrintMessage("Version: {0}",ConvertBytesToStr(bytes,bytes.Length).TrimEnd('\0'));

			return true;

		}

		//---------------------------------------------------------------
		// FeliCa Wrapperの著作権情報を取得
		//---------------------------------------------------------------
		private unsafe Boolean GetCopyrightInfo()
		{
			Boolean ok = false;
			Byte[] bytes = new Byte[40];

			fixed( Byte* p = &bytes[0] )
			{
				ok = get_copyright_information(p);
			}

			// Unlike the other helpers, this failure prints only its own message and not the
			// library's error codes.
			if (!ok )
			{
				PrintMessage("Error: 著作権情報の取得に失敗しました．");
				return false;
			}

			PrintMessage("Copyright: {0}",ConvertBytesToStr(bytes,bytes.Length).TrimEnd('\0'));

			return true;
		}

		//---------------------------------------------------------------
		// プラグイン情報を取得
		//---------------------------------------------------------------
		private unsafe Boolean GetActivePluginList()
		{
			Boolean ok = false;
			// The environment variable is read only to print it next to the list; the 2048-byte
			// buffer is converted and printed byte by byte.
			String currentPluginPath = System.Environment.GetEnvironmentVariable("FELICA_PLUGINS");
			Byte[] bytes = new Byte[2048];

			fixed(Byte* p = &bytes[0])
			{
				ok = rw_get_active_plugin_list(p);
			}

			if(!ok)
			{
				PrintMessage("プラグインリスト取得に失敗しました．");
				PrintError();
				return false;
			}

			PrintMessage("Plugin Path: " + currentPluginPath);
			PrintMessage(ConvertBytesToStr(bytes,bytes.Length));
			return true;
		}

		//---------------------------------------------------------------
		// ファームウェアバージョンのチェック
		//---------------------------------------------------------------
		private unsafe Boolean CheckFirmwareVersion()
		{
			Boolean ok = false;
			Byte[] bytes = new Byte[2];

			fixed (Byte *p = &bytes[0])
			{
				ok = rw_check_firmware_version(0x7E , p);
			}

			if(!ok)
			{
				PrintMessage("ファームウェアバージョンの取得に失敗しました");
				PrintError();
				return false;
			}

			// The second byte is printed first, so the bytes {0x10, 0x01} show as 1.16.
			PrintMessage("FirmWare Version: {0}.{1}",bytes[1],bytes[0]);
			return true;
		}

		//---------------------------------------------------------------
		// Pasoriとの接続
		//---------------------------------------------------------------
		private Boolean OpenReaderWriterAuto()
		{
			Boolean ok = false;
			Boolean open_flag = false;

			// Success is judged only by the state query that follows: a false result from the
			// query and a closed reader both count as failure, and in both cases the library's
			// error codes are printed.
			ok = open_reader_writer_auto();
			ok = reader_writer_is_open(ref open_flag);
			if ( !ok || !open_flag)
			{
				PrintMessage("Pasoriを開けませんでした．");
				PrintError();
				return false;
			}
			PrintMessage("Pasoriと接続しました.");

			return true;
		}

		//---------------------------------------------------------------
		// Pasoriとの接続を切断
		//---------------------------------------------------------------
		private Boolean CloseReaderWriter()
		{
			Boolean ok = false;

			ok = close_reader_writer();
			if(!ok )
			{
				PrintMessage("Pasoriとの接続を閉じられませんでした");
				PrintError();
				return false;
			}

			PrintMessage("Pasoriとの接続を閉じました");
			return true;

		}

		//---------------------------------------------------------------
		// ポーリング
		//---------------------------------------------------------------
		private long Polling()
		{
			// Returns -1 when polling fails, 0 when the card read has the same ID as the one in
			// textBoxId, and otherwise the card's IDm as a long; callers branch on these three
			// cases.
			Boolean ok = false;
			unsafe
			{
				Byte[] system_code = { 0xff , 0xff};
				Byte time_slot = 0x01;
				Byte number_of_cards = 0;
				Byte[] card_idm = new Byte[8] ;
				Byte[] card_pmm = new Byte[8] ;

				// All three arrays are pinned together so the library can write the card count
				// into number_of_cards and the IDm and PMm into the 8-byte arrays.
				fixed( Byte *p1 = &system_code[0], p2 = &card_idm[0], p3 = &card_pmm[0] )
				{
					ok = rw_polling(p1, time_slot, ref number_of_cards, p2, p3);

				}

				if( ok == false)
				{
					// An empty reader also returns false here, and PrintError stays silent for
					// that case, so -1 stands for both "no card" and a real failure.
					PrintError();
					return -1;
				}

				String now = textBoxId.Text;
				// BitConverter reads the 8 IDm bytes in machine byte order; on little-endian
				// Windows the bytes 01 02 03 04 05 06 07 08 become 0x0807060504030201, shown as
				// 578437695752307201. The comparison is made on decimal text, the same form
				// PollingWorker writes to the box.
				String pollingID = BitConverter.ToInt64(card_idm,0).ToString();
				if( now == pollingID )
				{
					return 0;
				}

				// These lines print only when the card differs from the one shown, so a card left
				// on the reader is logged once.
				PrintMessage("CardId: {0}",BitConverter.ToInt64(card_idm,0));
				PrintMessage("CardPm: {0}",BitConverter.ToInt64(card_pmm,0));
				PrintMessage("カード枚数: {0}",number_of_cards);
				// An IDm with the top bit set gives a negative Int64, which callers take as a new
				// card; only an IDm that decodes to -1 reads as the failure value.
				return BitConverter.ToInt64(card_idm,0);
			}
		}

		//---------------------------------------------------------------
		// システムコードの取得
		//---------------------------------------------------------------
		private unsafe Byte[] GetSystemCode(long id)
		{
			Boolean ok;

			Byte number_of_system_code = 0;
			// GetBytes reverses the ToInt64 that produced the ID in Polling, so the IDm goes back
			// to the library in the byte order the card gave.
			Byte[] idm = BitConverter.GetBytes(id);
			Byte[] system_code = new Byte[256];

			Byte[] bytes;
			fixed ( Byte *p1 = &idm[0] , p2 = &system_code[0])
			{
				ok = rw_request_system_code(p1,ref number_of_system_code,p2);
			}

			if( !ok )
			{
				PrintMessage("データの受信に失敗しました");
				PrintError();

				// On failure a one-byte array is returned instead of null.
				bytes = new Byte[1];
				return bytes;
			}
			else
			{
				// Each system code takes two bytes, so with two codes the first four bytes are
				// shown, for example as 12-34-56-78, followed by (2).
				String str = BitConverter.ToString(system_code, 0 , number_of_system_code * 2);
				PrintMessage("System Codes: {0}({1})",str,number_of_system_code);

				// The two conversions together copy the first 2n bytes: each byte becomes a char
				// of the same value, and ConvertStrToBytes keeps each char's low byte, so the
				// returned array holds exactly the codes received.
				str = ConvertBytesToStr(system_code, number_of_system_code * 2);
				bytes = ConvertStrToBytes(str);
			}

			return bytes;
		}

		//---------------------------------------------------------------
		// Pollingスレッド
		//---------------------------------------------------------------
		private void PollingWorker()
		{
			// Runs on rxThread. Every RxIntervalTime it polls once, updates the ID box and the
			// register button, and drives the event worker as a small state machine over
			// eventWorkingStart, eventWorkingEnd and removedEventId. For example, take card A with
			// start program a and end program b: when A is placed, a starts; while A stays, each
			// poll returns 0; when A is lifted, a is stopped and b starts; when A is placed again,
			// b is stopped and a starts.
			long id = 0;
			try
			{
				while(true)
				{
					id = Polling();
					// 0 means the same card as before, -1 means no card or a polling failure, and
					// any other value, negative ones included, is a new card. Controls belong to
					// the UI thread, so they are changed through Invoke, which waits until the
					// change is made.
					if( id != 0 && id != -1 )
					{
						textBoxId.Invoke(new MethodInvoker(delegate { textBoxId.Text = id.ToString(); }));

						if( itemHolder.ContainsKey(id) )
						{
							buttonRegister.Invoke(new MethodInvoker(delegate { buttonRegister.Enabled = false; }));

							// An end program still running from the card that last left is stopped
							// first, because DealEvent starts nothing while a worker exists.
							if( eventWorkingEnd == true )
							{
								if( itemHolder.Contains(removedEventId) && ((Item)itemHolder[removedEventId]).programEnd != "" )
								{
									DealEvent(null);
								}

								// The flag is cleared even when no end program was found, so this
								// check runs once per new card.
								eventWorkingEnd = false;
							}

							 // Starts this card's start program only when none is marked as
							 // running; otherwise DealEvent would ignore the request.
							 if( eventWorkingStart == false && ((Item)itemHolder[id]).programStart != "" )
							{
								currentProgram = ((Item)itemHolder[id]).programStart;
								currentOptions = ((Item)itemHolder[id]).optionsStart;
								DealEvent((Item)itemHolder[id]);
								eventWorkingStart = true;
								removedEventId = id;
							}

							// The card is recorded even when it has only an end program, so the
							// empty-reader branch can launch that end program when the card is
							// lifted.
							if( ((Item)itemHolder[id]).programStart != "" || ((Item)itemHolder[id]).programEnd != "" )
							{
								removedEventId = id;
							}
						}

						else
						{
							// An unregistered card also ends a running end program and then offers
							// registration.
							if( eventWorkingEnd == true )
							{
								if( itemHolder.Contains(removedEventId) && ((Item)itemHolder[removedEventId]).programEnd != "" )
								{
									DealEvent(null);
								}

								eventWorkingEnd = false;
							}

							buttonRegister.Invoke(new MethodInvoker(delegate { buttonRegister.Enabled = true; }));
						}
					}
					else if( id == 0 )
					{
					}
					else
					{
						// This branch runs on every empty poll, not just the first, so the flag
						// tests below keep each program from being stopped or started twice.
						textBoxId.Invoke(new MethodInvoker(delegate { textBoxId.Text = "No Card"; }));

						if( eventWorkingStart == true )
						{
							// The start program is stopped only if the last recorded card had one,
							// and the flag is cleared only in that case.
							if( itemHolder.Contains(removedEventId) && ((Item)itemHolder[removedEventId]).programStart != "" )
							{
								DealEvent(null);
								eventWorkingStart = false;
							}
						}
						// The end program of the last recorded card starts once; eventWorkingEnd
						// then blocks further launches until a card is read.
						if( eventWorkingEnd == false )
						{
							if( itemHolder.Contains(removedEventId) && ((Item)itemHolder[removedEventId]).programEnd != "" )
							{
								currentProgram = ((Item)itemHolder[removedEventId]).programEnd;
								currentOptions = ((Item)itemHolder[removedEventId]).optionsEnd;
								DealEvent((Item)itemHolder[removedEventId]);
								eventWorkingEnd = true;
							}
						}
						buttonRegister.Invoke(new MethodInvoker(delegate { buttonRegister.Enabled = false; }));
					}

					Thread.Sleep(RxIntervalTime);
				}
			}
			catch(ThreadAbortException)
			{
			}
			catch( Exception e )
			{
				// Any other exception ends the polling thread after it is logged; rxThread still
				// refers to that thread, so StartThread starts no new one until StopThread has
				// cleared the field.
				PrintMessage(e.ToString());
			}
		}

		//---------------------------------------------------------------
		// 読み取りスレッドを開始
		//---------------------------------------------------------------
		private void StartThread()
		{
			// The null test makes a second start request do nothing while a polling thread exists.
			if( rxThread == null )
			{
				rxThread = new Thread(new ThreadStart(this.PollingWorker));
				rxThread.Start();
			}
		}

		//---------------------------------------------------------------
		// 読み取りスレッドを停止
		//---------------------------------------------------------------
		private void StopThread()
		{
			if( rxThread != null )
			{
				// Abort takes effect inside the polling loop, and its ThreadAbortException is
				// caught there; a program it launched keeps running until the event worker is
				// stopped. Join waits until a poll inside the library has returned, so the reader
				// is not closed under it.
				rxThread.Abort();
				rxThread.Join();
				rxThread = null;
			}
		}

		//---------------------------------------------------------------
		// さまざまなFelicaのエラーメッセージ文字列取得
		//---------------------------------------------------------------
		private String GetFelicaErrorMessage(Int32 errorType)
		{
			// Maps a library-layer code to its text; any value not listed, such as 0, leaves the
			// message empty.
			string message = "";

			switch(errorType)
			{
				case FelicaErrors.FELICA_ERROR_NOT_OCCURRED :
					message = "エラーは発生していません";
					break;

				case FelicaErrors.FELICA_UNKNOWN_ERROR :
					message = "未定義のエラーです";
					break;

				case FelicaErrors.FELICA_ILLEGAL_ARGUMENT :
					message = "関数の引数が不正です";
					break;

				case FelicaErrors.FELICA_MEMORY_ALLOCATION_ERROR :
					message = "メモリの確保が出来ません";
					break;

				case FelicaErrors.FELICA_THREAD_CREATION_ERROR :
					message = "スレッドの生成に失敗しました";
					break;

				case FelicaErrors.FELICA_LIBRARY_NOT_INITIALIZED :
					message = "ライブラリが初期化されていません";
					break;

				case FelicaErrors.FELICA_LIBRARY_ALREADY :
					message = "ライブラリは既に初期化されています";
					break;

				case FelicaErrors.FELICA_INVALID_FILE_NAME :
					message = "不正なファイル名が指定されました";
					break;

				case FelicaErrors.FELICA_FILE_NOT_FOUND :
					message = "ファイルを見つけることが出来ません";
					break;

				case FelicaErrors.FELICA_FILE_OPEN_ERROR :
					message = "ファイルをオープンすることが出来ません";
					break;

				case FelicaErrors.FELICA_FILE_NOT_OPENED :
					message = "ファイルがオープンされていません";
					break;

				case FelicaErrors.FELICA_FILE_ALREADY_OPENED :
					message = "ファイルは既にオープンされています";
					break;

				case FelicaErrors.FELICA_INVALID_DIRECTORY_NAME :
					message = "不正なディレクトリ名が指定されました";
					break;

				case FelicaErrors.FELICA_DIRECTORY_NOT_FOUND :
					message = "ディレクトリを見つけることが出来ません";
					break;

				case FelicaErrors.FELICA_DIRECTORY_OPEN_ERROR :
					message = "ディレクトリをオープンすることが出来ません";
					break;

				case FelicaErrors.FELICA_DIRECTORY_NOT_OPENED :
					message = "ディレクトリがオープンされていません";
					break;

				case FelicaErrors.FELICA_DIRECTORY_ALREADY_OPENED :
					message = "ディレクトリは既にオープンされています";
					break;

				case FelicaErrors.FELICA_INVALID_COMMUNICATIONS_PORT_NAME :
					message = "不正なポート名が指定されました ";
					break;

				case FelicaErrors.FELICA_COMMUNICATIONS_PORT_NOT_FOUND :
					message = "ポートを見つけることが出来ません ";
					break;

				case FelicaErrors.FELICA_COMMUNICATIONS_PORT_OPEN_ERORR :
					message = "ポートをオープンすることが出来ません";
					break;

				case FelicaErrors.FELICA_COMMUNICATIONS_PORT_NOT_OPENED :
					message = "ポートがオープンされていません";
					break;

				case FelicaErrors.FELICA_COMMUNICATIONS_PORT_ALREADY_OPENED :
					message =" ポートは既にオープンされています";
					break;

				case FelicaErrors.FELICA_INVALID_TIME_OUT :
					message = "タイムアウトの値が不正です";
					break;

				case FelicaErrors.FELICA_INVALID_BAUD_RATE :
					message = "ボーレートの値が不正です";
					break;

				case FelicaErrors.FELICA_INVALID_RETRY_COUNT :
					message = "リトライカウントの値が不正です";
					break;

				case FelicaErrors.FELICA_READER_WRITER_CONTROL_LIBRARY_NOT_FOUND :
					message = "FeliCa リーダ・ライタコントロールライブラリを見つけることが出来ません";
					break;

				case FelicaErrors.FELICA_READER_WRITER_CONTROL_LIBRARY_LOAD_ERROR :
					message = "FeliCa リーダ・ライタコントロールライブラリのロードに失敗しました ";
					break;

				case FelicaErrors.FELICA_READER_WRITER_OPEN_ERROR :
					message = "リーダ・ライタのオープンに失敗しました ";
					break;

				case FelicaErrors.FELICA_READER_WRITER_OPEN_AUTO_ERROR :
					message = "リーダ・ライタを自動認識できません ";
					break;

				case FelicaErrors.FELICA_READER_WRITER_NOT_OPENED :
					message = "リーダ・ライタがオープンされていません";
					break;

				case FelicaErrors.FELICA_READER_WRITER_ALREADY_OPENED :
					message = "リーダ・ライタは既にオープンされています ";
					break;

				case FelicaErrors.FELICA_READER_WRITER_RECONNECT_ERROR :
					message = "リーダ・ライタとの再接続に失敗しました ";
					break;

				case FelicaErrors.FELICA_MESSAGE_OF_CARD_FIND_REGISTRATION_ERROR :
					message = "カードがかざされたときに送信するメッセージの登録に失敗しました ";
					break;

				case FelicaErrors.FELICA_MESSAGE_OF_CARD_LOSS_REGISTRATION_ERROR :
					message = "カードを見失なったときに送信するメッセージの登録に失敗しました ";
					break;

				case FelicaErrors.FELICA_CALL_BACK_PARAMETERS_NOT_SETTED :
					message = "コールバックパラメータが設定されていません ";
					break;

				case FelicaErrors.FELICA_SUCCESSIVE_POLLING_FOR_CALL_BACK_NOT_STARTED :
					message = "コールバックを行うための連続ポーリングが開始されていません ";
					break;

				case FelicaErrors.FELICA_POLLING_ERROR :
					message = "ポーリングに失敗しました ";
					break;

				case FelicaErrors.FELICA_REQUEST_RESPONSE_ERROR :
					message = "カードのモードの取得に失敗しました";
					break;

				case FelicaErrors.FELICA_REQUEST_SERVICE_ERROR :
					message = "カードのエリア・サービスキーバージョンの取得に失敗しました";
					break;

				case FelicaErrors.FELICA_MUTUAL_AUTHENTICATION_ERROR :
					message = "カードとの相互認証に失敗しました ";
					break;
				case FelicaErrors.FELICA_READ_BLOCK_ERROR :
					message = "カードからのデータの読み込みに失敗しました";
					break;

				case FelicaErrors.FELICA_WRITE_BLOCK_ERROR :
					message = "カードへのデータの書き込みに失敗しました ";
					break;

				case FelicaErrors.FELICA_READ_BLOCK_WITHOUT_ENCRYPTION_ERROR :
					message = "カードからの鍵のないサービスデータの読み込みに失敗しました ";
					break;

				case FelicaErrors.FELICA_WRITE_BLOCK_WIHTOUT_ENCRYPTION_ERROR :
					message = "カードへの鍵のないサービスデータの書き込みに失敗しました ";
					break;

				case FelicaErrors.FELICA_DUMB_ERROR :
					message = "コミュニケートスルーコマンドの発行に失敗しました ";
					break;

				case FelicaErrors.FELICA_MAKE_ACCESS_KEYS_ERROR :
					message = "アクセスキーの生成に失敗しました ";
					break;

				case FelicaErrors.FELICA_CARD_INFORMATION_NOT_FOUND :
					message = "まだ一度もポーリングが行われていません";
					break;

				case FelicaErrors.FELICA_CARD_INFORMATION_ACCESS_ERROR :
					message = "カードの情報の取得に失敗しました ";
					break;

				case FelicaErrors.FELICA_INVALID_CARD_INDEX :
					message = " カードのインデックスが不正なためカードの情報を取得できませんでした";
					break;

				case FelicaErrors.FELICA_CARD_IDM_UNMATCHED :
					message = "ポーリングの時に取得したカード IDm と関数引数のカード IDm が一致しなかったため処理を中断しました ";
					break;

				case FelicaErrors.FELICA_MUTUAL_AUTHENTICATION_NOT_DONE :
					message = "相互認証が行われていません ";
					break;

				case FelicaErrors.FELICA_ILLEGAL_SERVICE_SETTED :
					message = "鍵のないサービスへの読み書きに相互認証が必要なサービスが指定されました";
					break;

				case FelicaErrors.FELICA_BLOCK_LIST_GENERATION_ERROR :
					message = "ブロックリストを自動生成することが出来ないサービス (Cash Back and Decrement) が指定されました ";
					break;

				case FelicaErrors.FELICA_ACCESS_LIBRARY_FUNCTION_ERROR :
					message = "FeliCa アクセスライブラリの API の呼び出しに失敗しました";
					break;

				case FelicaErrors.FELICA_EXCHANGE_KEY_ERROR :
					message = "鍵の変更に失敗しました";
					break;

				case FelicaErrors.FELICA_SUCCESSIVE_POLLING_FOR_CALL_BACK_ALREADY_STARTED :
					message = "連続ポーリングはすでに起動しています";
					break;

				case FelicaErrors.FELICA_MESSAGE_OF_READER_WRITER_CONNECT_REGISTRATION_ERROR :
					message = "リーダライタが接続されたときに送信するメッセージ登録に失敗しました";
					break;

				case FelicaErrors.FELICA_MESSAGE_OF_READER_WRITER_PULLOUT_REGISTRATION_ERROR :
					message = "リーダライタが抜かれたときに送信するメッセージ登録に失敗しました ";
					break;

				case FelicaErrors.FELICA_PLUG_AND_PLAY_WATCH_FOR_CALL_BACK_NOT_STARTED :
					message = "プラグアンドプレイ監視は起動していません ";
					break;

				case FelicaErrors.FELICA_PLUG_AND_PLAY_WATCH_FOR_CALL_BACK_ALREADY_STARTED :
					message = "プラグアンドプレイ監視はすでに起動しています";
					break;

				case FelicaErrors.FELICA_API_NOT_IMPLEMENTED_FOR_THIS_PLATHOME :
					message = "この OS では実装されていいない API です ";
					break;
				case FelicaErrors.FELICA_REQUEST_SYSTEM_CODE_ERROR :
					message = "カードのシステムコードリストの取得に失敗しました";
					break;

				case FelicaErrors.FELICA_SEARCH_SERVICE_CODE_ERROR :
					message = "カードのサービスコードリストの取得に失敗しました ";
					break;

			} //switch End

			return message;
		}

		//---------------------------------------------------------------
		// さまざまなFelica-RWのエラーメッセージ文字列取得
		//---------------------------------------------------------------
		private String GetFelicaRwErrorMessage(Int32 errorType)
		{
			// Maps a reader-layer code to its text; any value outside 100 to 175 gives an empty
			// string.
			string message = "";

			switch(errorType)
			{

				case FelicaRWErrors.RW_ERROR_NOT_OCCURRED :
					message = "エラーは発生していません";
					break;

				case FelicaRWErrors.RW_UNKNOWN_ERROR :
					message = "未定義のエラーです";
					break;

				case FelicaRWErrors.RW_ILLEGAL_ARGUMENT :
					message = "関数の引数が不正です";
					break;

				case FelicaRWErrors.RW_MEMORY_ALLOCATION_ERROR :
					message = "メモリの確保が出来ません";
					break;

				case FelicaRWErrors.RW_THREAD_CREATION_ERROR :
					message = "スレッドの生成に失敗しました";
					break;

				case FelicaRWErrors.RW_LIBRARY_NOT_INITIALIZED :
					message = "ライブラリが初期化されていません";
					break;

				case FelicaRWErrors.RW_LIBRARY_ALREADY_INITIALIZED :
					message = "ライブラリは既に初期化されています";
					break;

				case FelicaRWErrors.RW_INVALID_FILE_NAME :
					message = "不正なファイル名が指定されました";
					break;

				case FelicaRWErrors.RW_FILE_NOT_FOUND :
					message = "ファイルを見つけることが出来ません";
					break;

				case FelicaRWErrors.RW_FILE_OPEN_ERROR :
					message = "ファイルをオープンすることが出来ません";
					break;

				case FelicaRWErrors.RW_FILE_NOT_OPENED :
					message = "ファイルがオープンされていません";
					break;

				case FelicaRWErrors.RW_FILE_ALREADY_OPENED :
					message = "ファイルは既にオープンされています";
					break;

				case FelicaRWErrors.RW_INVALID_DIRECTORY_NAME :
					message = "不正なディレクトリ名が指定されました";
					break;

				case FelicaRWErrors.RW_DIRECTORY_NOT_FOUND :
					message = "ディレクトリを見つけることが出来ません";
					break;

				case FelicaRWErrors.RW_DIRECTORY_OPEN_ERROR :
					message = "ディレクトリをオープンすることが出来ません";
					break;

				case FelicaRWErrors.RW_DIRECTORY_NOT_OPENED :
					message = "ディレクトリがオープンされていません";
					break;

				case FelicaRWErrors.RW_DIRECTORY_ALREADY_OPENED :
					message = "ディレクトリは既にオープンされています";
					break;

				case FelicaRWErrors.RW_INVALID_COMMUNICATIONS_PORT_NAME :
					message = "不正なポート名が指定されました";
					break;

				case FelicaRWErrors.RW_COMMUNICATIONS_PORT_NOT_FOUND :
					message = "ポートを見つけることが出来ません";
					break;

				case FelicaRWErrors.RW_COMMUNICATIONS_PORT_OPEN_ERORR :
					message = "ポートをオープンすることが出来ません";
					break;

				case FelicaRWErrors.RW_COMMUNICATIONS_PORT_NOT_OPENED :
					message = "ポートがオープンされていません";
					break;

				case FelicaRWErrors.RW_COMMUNICATIONS_PORT_ALREADY_OPENED :
					message = "ポートは既にオープンされています";
					break;

				case FelicaRWErrors.RW_INVALID_TIME_OUT :
					message = "タイムアウトの値が不正です";
					break;

				case FelicaRWErrors.RW_INVALID_BAUD_RATE :
					message = "ボーレートの値が不正です";
					break;

				case FelicaRWErrors.RW_PLUGINS_HOME_DIRECTORY_NOT_SETTED :
					message = "プラグインのホームディレクトリが設定されていません";
					break;

				case FelicaRWErrors.RW_PLUGINS_HOME_DIRECTORY_NOT_FOUND:
					message = "プラグインのホームディレクトリを見つけることが出来ません";
					break;

				case FelicaRWErrors.RW_PLUGINS_INITIALIZE_ERROR:
					message = "プラグインの初期化に失敗しました";
					break;

				case FelicaRWErrors.RW_PLUGIN_NOT_FOUND :
					message = "プラグインを見つけることが出来ません";
					break;

				case FelicaRWErrors.RW_COMMAND_PLUGIN_NOT_FOUND :
					message = "コマンド・プラグインを見つけることが出来ません";
					break;

				case FelicaRWErrors.RW_DEVICE_PLUGIN_NOT_FOUND :
					message = "デバイス・プラグインを見つけることが出来ません";
					break;

				case FelicaRWErrors.RW_SECURITY_PLUGIN_NOT_FOUND :
					message = "セキュリティ・プラグインを見つけることが出来ません";
					break;

				case FelicaRWErrors.RW_TABLE_ACCESS_ERROR :
					message = "テーブルへのアクセスに失敗しました";
					break;

				case FelicaRWErrors.RW_COMMAND_NOT_FOUND :
					message = "コマンドが見つかりません";
					break;

				case FelicaRWErrors.RW_SCRIPT_EXECUTION_ERROR :
					message = "スクリプトの実行に失敗しました";
					break;

				case FelicaRWErrors.RW_COMMUNICATIONS_PORT_INITIALIZE_ERROR :
					message = "ポートの初期化に失敗しました";
					break;

				case FelicaRWErrors.RW_COMMUNICATIONAS_PORT_SET_TIME_OUT_ERROR :
					message = "ポートのタイムアウトの設定に失敗しました";
					break;

				case FelicaRWErrors.RW_ILLEGAL_COMMUNICATIONS_PORT_STATUS :
					message = "ポートのデバイスコントロールの設定が不正です";
					break;

				case FelicaRWErrors.RW_COMMUNICATIONS_PORT_MASKING_ERROR :
					message = "ポートのマスキングに失敗しました";
					break;

				case FelicaRWErrors.RW_COMMUNICATIONAS_PORT_PURGING_ERROR :
					message = "ポートのパージングに失敗しました";
					break;

				case FelicaRWErrors.RW_PLAIN_DATA_LOAD_ERROR :
					message = "平文データの取得に失敗しました";
					break;

				case FelicaRWErrors.RW_PLAIN_DATA_SAVE_ERROR :
					message = "平文データの保存に失敗しました";
					break;

				case FelicaRWErrors.RW_CIPHER_DATA_LOAD_ERROR :
					message = "暗号文データの取得に失敗しました";
					break;

				case FelicaRWErrors.RW_CIPHER_DATA_SAVE_ERROR :
					message = "暗号文データの保存に失敗しました";
					break;

				case FelicaRWErrors.RW_RANDOM_NUMBER_NOT_SETTED :
					message = "認証に必要な乱数列がセットされていません";
					break;

				case FelicaRWErrors.RW_TRANSACTION_ID_NOT_SETTED :
					message = "トランザクション ID がセットされていません";
					break;

				case FelicaRWErrors.RW_TRANSACTION_KEY_ACCESS_ERROR :
					message = "データを暗号化するために必要なトランザクションキーの取得に失敗しました";
					break;

				case FelicaRWErrors.RW_ILLEGAL_TRANSACTION_KEY :
					message = "データを暗号化するために必要なトランザクションキーが不正です";
					break;

				case FelicaRWErrors.RW_COMMUNICATIONS_PARITY_ERROR :
					message = "コミュニケーション・パリティーのチェックで不整合が生じました";
					break;

				case FelicaRWErrors.RW_NAK_RECEIVED :
					message = "リーダ・ライタから NACK を受信しました";
					break;

				case FelicaRWErrors.RW_SYNTAX_ERROR :
					message = "リーダ・ライタからシンタックスエラーと通知されました";
					break;

				case FelicaRWErrors.RW_ILLEGAL_PACKET_RECEIVED :
					message = "リーダ・ライタから不正なパケットを受信しました";
					break;

				case FelicaRWErrors.RW_SESSION_COUNT_OVER :
					message = "一回のセッションで通信出来るシーケンスの回数を越えました";
					break;

				case FelicaRWErrors.RW_RESPONSE_PACKET_NOT_RECEIVED :
					message = "リーダ・ライタからの応答がありません";
					break;

				case FelicaRWErrors.RW_DATA_SENDING_ERROR :
					message = "リーダ・ライタへのデータの送信に失敗しました";
					break;

				case FelicaRWErrors.RW_DATA_SENDING_TIME_OUT :
					message = "リーダ・ライタへのデータの送信でタイムアウトしました";
					break;

				case FelicaRWErrors.RW_DATA_RECEIVING_ERROR :
					message = "リーダ・ライタからのデータの受信に失敗しました";
					break;

				case FelicaRWErrors.RW_DATA_RECEIVING_TIME_OUT :
					message = "リーダ・ライタからのデータの受信でタイムアウトしました";
					break;

				case FelicaRWErrors.RW_CARD_NOT_FOUND :
					message = "カードを補足することが出来ませんでした";
					break;

				case FelicaRWErrors.RW_INVALID_CARD_INDEX :
					message = "カードのインデックスが不正なためカードの情報を取得できませんでした";
					break;

				case FelicaRWErrors.RW_CARD_STATUS_FLAG_ERROR :
					message = "カードからエラーのステータスフラグを受信しました";
					break;

				case FelicaRWErrors.RW_DUMB_RESPONSE_PACKET_NOT_RECEIVED :
					message = "コミュニケートスルーコマンドに対しての応答がありません";
					break;

				case FelicaRWErrors.RW_USER_KEY_ERROR :
					message = "ユーザーキーの指定方法が正しくありません";
					break;

				case FelicaRWErrors.RW_USER_KEY_EXPIRATION :
					message = "使用期限が切れています";
					break;

				case FelicaRWErrors.RW_CALL_BACK_PARAMETERS_NOT_SETTED :
					message = "コールバックパラメータが設定されていません";
					break;

				case FelicaRWErrors.RW_MESSAGE_OF_READER_WRITER_CONNECT_REGISTRATION_ERROR :
					message = "リーダライタが接続されたときに送信するメッセージ登録に失敗しました";
					break;

				case FelicaRWErrors.RW_MESSAGE_OF_READER_WRITER_PULLOUT_REGISTRATION_ERROR :
					message = "リーダライタが抜かれたときに送信するメッセージ登録に失敗しました";
					break;

				case FelicaRWErrors.RW_PLUG_AND_PLAY_WATCH_FOR_CALL_BACK_NOT_STARTED :
					message = "プラグアンドプレイ監視は起動していません";
					break;

				case FelicaRWErrors.RW_PLUG_AND_PLAY_WATCH_FOR_CALL_BACK_ALREADY_STARTED :
					message = "プラグアンドプレイ監視はすでに起動しています";
					break;

				case FelicaRWErrors.RW_WINDOW_CLASS_OF_PLUG_AND_PLAY_REGISTRATION_ERROR :
					message = "プラグアンドプレイ監視ウィンドウクラスの登録に失敗しました";
					break;

				case FelicaRWErrors.RW_WINDOW_OF_PLUG_AND_PLAY_CREATE_ERROR :
					message = "プラグアンドプレイ監視ウィンドウの作成に失敗しました";
					break;

				case FelicaRWErrors.RW_GUID_DEVICE_INFORMATION_SET_ERROR :
					message = "GUID デバイス情報セットへのハンドルが取得できません";
					break;

				case FelicaRWErrors.RW_GUID_INTERFACE_DATA_ERROR :
					message = "GUID インターフェイスデータが取得できません";
					break;

				case FelicaRWErrors.RW_GUID_SYMBOLIC_DATA_ERROR :
					message = "GUID シンボリック名が取得できません";
					break;

				case FelicaRWErrors.RW_API_NOT_IMPLEMENTED_FOR_THIS_PLATHOME :
					message = "この OS では実装されていいない API です";
					break;
				case FelicaRWErrors.RW_REQUEST_SYSTEM_CODE_ERROR :
					message = "カードのシステムコードリストの取得に失敗しました";
					break;

				case FelicaRWErrors.RW_SEARCH_SERVICE_CODE_ERROR :
					message = "カードのサービスコードリストの取得に失敗しました";
					break;

			} //switch End

			return message;

		}

		//---------------------------------------------------------------
		// Designer
		//---------------------------------------------------------------
		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.textBoxDebug = new System.Windows.Forms.TextBox();
			this.buttonInit = new System.Windows.Forms.Button();
			this.buttonOpen = new System.Windows.Forms.Button();
			this.buttonClose = new System.Windows.Forms.Button();
			this.buttonRead = new System.Windows.Forms.Button();
			this.buttonReadStart = new System.Windows.Forms.Button();
			this.buttonReadStop = new System.Windows.Forms.Button();
			this.textBoxId = new System.Windows.Forms.TextBox();
			this.labelId = new System.Windows.Forms.Label();
			this.listBoxRegistedId = new System.Windows.Forms.ListBox();
			this.labelRegistedId = new System.Windows.Forms.Label();
			this.buttonRegister = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// textBoxDebug
			// 
			this.textBoxDebug.Location = new System.Drawing.Point(8, 72);
			this.textBoxDebug.Multiline = true;
			this.textBoxDebug.Name = "textBoxDebug";
			this.textBoxDebug.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBoxDebug.Size = new System.Drawing.Size(360, 184);
			this.textBoxDebug.TabIndex = 0;
			this.textBoxDebug.Text = "";
			// 
			// buttonInit
			// 
			this.buttonInit.Location = new System.Drawing.Point(8, 8);
			this.buttonInit.Name = "buttonInit";
			this.buttonInit.TabIndex = 1;
			this.buttonInit.Text = "初期化";
			this.buttonInit.Click += new System.EventHandler(this.buttonInit_Click);
			// 
			// buttonOpen
			// 
			this.buttonOpen.Location = new System.Drawing.Point(104, 8);
			this.buttonOpen.Name = "buttonOpen";
			this.buttonOpen.TabIndex = 2;
			this.buttonOpen.Text = "接続";
			this.buttonOpen.Click += new System.EventHandler(this.buttonOpen_Click);
			// 
			// buttonClose
			// 
			this.buttonClose.Enabled = false;
			this.buttonClose.Location = new System.Drawing.Point(200, 8);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.TabIndex = 3;
			this.buttonClose.Text = "切断";
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			// 
			// buttonRead
			// 
			this.buttonRead.Enabled = false;
			this.buttonRead.Location = new System.Drawing.Point(104, 40);
			this.buttonRead.Name = "buttonRead";
			this.buttonRead.TabIndex = 5;
			this.buttonRead.Text = "一回読取";
			this.buttonRead.Click += new System.EventHandler(this.buttonRead_Click);
			// 
			// buttonReadStart
			// 
			this.buttonReadStart.Enabled = false;
			this.buttonReadStart.Location = new System.Drawing.Point(192, 40);
			this.buttonReadStart.Name = "buttonReadStart";
			this.buttonReadStart.Size = new System.Drawing.Size(88, 23);
			this.buttonReadStart.TabIndex = 6;
			this.buttonReadStart.Text = "連続読取開始";
			this.buttonReadStart.Click += new System.EventHandler(this.buttonReadStart_Click);
			// 
			// buttonReadStop
			// 
			this.buttonReadStop.Enabled = false;
			this.buttonReadStop.Location = new System.Drawing.Point(288, 40);
			this.buttonReadStop.Name = "buttonReadStop";
			this.buttonReadStop.Size = new System.Drawing.Size(88, 23);
			this.buttonReadStop.TabIndex = 7;
			this.buttonReadStop.Text = "連続読取停止";
			this.buttonReadStop.Click += new System.EventHandler(this.buttonReadStop_Click);
			// 
			// textBoxId
			// 
			this.textBoxId.Location = new System.Drawing.Point(392, 40);
			this.textBoxId.Name = "textBoxId";
			this.textBoxId.Size = new System.Drawing.Size(152, 19);
			this.textBoxId.TabIndex = 8;
			this.textBoxId.Text = "";
			// 
			// labelId
			// 
			this.labelId.Location = new System.Drawing.Point(384, 16);
			this.labelId.Name = "labelId";
			this.labelId.Size = new System.Drawing.Size(56, 16);
			this.labelId.TabIndex = 9;
			this.labelId.Text = "カードのID";
			// 
			// listBoxRegistedId
			// 
			this.listBoxRegistedId.ItemHeight = 12;
			this.listBoxRegistedId.Items.AddRange(new object[] {
																   ""});
			this.listBoxRegistedId.Location = new System.Drawing.Point(392, 136);
			this.listBoxRegistedId.Name = "listBoxRegistedId";
			this.listBoxRegistedId.Size = new System.Drawing.Size(152, 112);
			this.listBoxRegistedId.TabIndex = 10;
			this.listBoxRegistedId.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listBoxRegistedId_KeyDown);
			this.listBoxRegistedId.DoubleClick += new System.EventHandler(this.listBoxRegistedId_DoubleClick);
			// 
			// labelRegistedId
			// 
			this.labelRegistedId.Location = new System.Drawing.Point(384, 112);
			this.labelRegistedId.Name = "labelRegistedId";
			this.labelRegistedId.Size = new System.Drawing.Size(80, 16);
			this.labelRegistedId.TabIndex = 11;
			this.labelRegistedId.Text = "登録済みのID";
			// 
			// buttonRegister
			// 
			this.buttonRegister.Enabled = false;
			this.buttonRegister.Location = new System.Drawing.Point(448, 72);
			this.buttonRegister.Name = "buttonRegister";
			this.buttonRegister.Size = new System.Drawing.Size(96, 23);
			this.buttonRegister.TabIndex = 12;
			this.buttonRegister.Text = "現在のIDを登録";
			this.buttonRegister.Click += new System.EventHandler(this.buttonRegister_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(552, 266);
			this.Controls.Add(this.buttonRegister);
			this.Controls.Add(this.labelRegistedId);
			this.Controls.Add(this.listBoxRegistedId);
			this.Controls.Add(this.labelId);
			this.Controls.Add(this.textBoxId);
			this.Controls.Add(this.buttonReadStop);
			this.Controls.Add(this.buttonReadStart);
			this.Controls.Add(this.buttonRead);
			this.Controls.Add(this.buttonClose);
			this.Controls.Add(this.buttonOpen);
			this.Controls.Add(this.buttonInit);
			this.Controls.Add(this.textBoxDebug);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Name = "Form1";
			this.Text = "Felica Reader Sample Program";
			this.ResumeLayout(false);

		}
		#endregion

		//---------------------------------------------------------------
		// コンストラクタ
		//---------------------------------------------------------------
		public Form1()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
			// LoadItems must come after InitializeComponent, because it fills listBoxRegistedId,
			// which the designer code creates with its single empty entry.
			LoadItems();

			// Starting in None leaves only the Init button enabled.
			ChangeComponentState(Modes.None);
		}

		//---------------------------------------------------------------
		// クリーンアップ処理
		//---------------------------------------------------------------
		protected override void Dispose( bool disposing )
		{
			// The items are written before the worker threads and the reader are shut down.
			SaveItems();

			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}

			// The event worker is aborted without waiting; its finally block kills the program on
			// the worker's own thread.
			if( extThread != null )
			{
				extThread.Abort();
			}

			// The polling thread is stopped before the reader is closed and the library released,
			// the same order used by buttonInit_Click and buttonClose_Click.
			StopThread();
			CloseReaderWriter();
			DisposeLibrary();

			base.Dispose( disposing );
		}

		//---------------------------------------------------------------
		// 初期化ボタンイベント
		//---------------------------------------------------------------
		private void buttonInit_Click(object sender, System.EventArgs e)
		{
			// Entering None first leaves only Init enabled, so if any step below fails, the user
			// can only retry initialization.
			ChangeComponentState(Modes.None);

			// Resets from any state: polling stops before the reader closes, and the library is
			// released before it is initialized again; the results of these three steps are not
			// checked.
			StopThread();
			CloseReaderWriter();
			DisposeLibrary();

			if( !InitLibrary() )
			{
				return;
			}

			if( !GetLibraryVersion() )
			{
				return;
			}

			if ( !GetCopyrightInfo() )
			{
				return;
			}

			// The Open button becomes enabled only when all three calls succeed.
			ChangeComponentState(Modes.Init);
		}

		//---------------------------------------------------------------
		// 接続ボタンイベント
		//---------------------------------------------------------------
		private void buttonOpen_Click(object sender, System.EventArgs e)
		{
			// Open mode, which enables reading, is entered only after the reader opens and its
			// firmware version has been read.
			if( !OpenReaderWriterAuto() )
			{
				return;
			}
			if( !CheckFirmwareVersion() )
			{
				return;
			}

			ChangeComponentState(Modes.Open);
		}

		//---------------------------------------------------------------
		// 切断ボタンイベント
		//---------------------------------------------------------------
		private void buttonClose_Click(object sender, System.EventArgs e)
		{
			// Stopping the thread first keeps a poll from running against a closed reader.
			StopThread();
			CloseReaderWriter();
			ChangeComponentState(Modes.Init);
		}

		//---------------------------------------------------------------
		// 一回読取ボタンイベント
		//---------------------------------------------------------------
		private void buttonRead_Click(object sender, System.EventArgs e)
		{
			long id = 0;

			// Runs one poll on the UI thread. Unlike PollingWorker, it leaves eventWorkingStart
			// and removedEventId alone.
			id = Polling();
			// As in PollingWorker, only 0 and -1 are not a new card.
			if( id != 0 && id != -1 )
			{
				textBoxId.Text = id.ToString();

				// System codes are fetched only for a card that differs from the one shown, and
				// GetSystemCode prints them.
				GetSystemCode(id);

				if( itemHolder.ContainsKey(id) )
				{
					buttonRegister.Enabled = false;
					// As in PollingWorker, the worker is handed this card's start program.
					if( ((Item)itemHolder[id]).programStart != "" )
					{
						currentProgram = ((Item)itemHolder[id]).programStart;
						currentOptions = ((Item)itemHolder[id]).optionsStart;
						// If a worker is already running, DealEvent ignores this request and the
						// earlier program keeps running.
						DealEvent((Item)itemHolder[id]);
					}
				}
				else
				{
					buttonRegister.Enabled = true;
				}
			}
			else if( id == 0 )
			{
			}
			else
			{
				textBoxId.Text = "No Card";

				// An empty read stops whatever program the worker is running, start or end, and
				// starts no end program.
				DealEvent(null);
				buttonRegister.Enabled = false;
			}
		}

		//---------------------------------------------------------------
		// 連続読取開始ボタンイベント
		//---------------------------------------------------------------
		private void buttonReadStart_Click(object sender, System.EventArgs e)
		{
			// The thread starts before the mode changes, and Read mode turns off Close, so the
			// reader cannot be closed under the running thread; Stop must be pressed first.
			StartThread();
			ChangeComponentState(Modes.Read);
		}

		//---------------------------------------------------------------
		// 連続読取停止ボタンイベント
		//---------------------------------------------------------------
		private void buttonReadStop_Click(object sender, System.EventArgs e)
		{
			// Once StopThread returns, no poll is in progress, so Open mode can offer Close again.
			StopThread();
			ChangeComponentState(Modes.Open);
		}

		//---------------------------------------------------------------
		// 登録ボタンイベント
		//---------------------------------------------------------------
		private void buttonRegister_Click(object sender, System.EventArgs e)
		{
			// The box holds the last ID shown, or whatever the user typed.
			String id = textBoxId.Text;

			// Duplicates are found by comparing text with the list's strings, and the ContainsKey
			// test below keeps an ID that already has an Item from getting a second one.
			if( listBoxRegistedId.Items.Contains(id) )
			{
				PrintMessage("Error: IDは既に登録済みです．");
			}
			else
			{
				// The box can be edited, so text that is no decimal ID is refused.
				long l;
				if( !long.TryParse(id, out l) )
				{
					PrintMessage("Error: IDが正しくありません．");
					return;
				}
				PrintMessage("IDを登録しました．");

				if( !itemHolder.ContainsKey(l) )
				{
					// A new registration gets an Item with every text field empty.
					Item item = new Item(l, "", "", "", "", "", Separator);
					itemHolder.Add(l,item);
				}

				// The list starts with one empty string; the first ID replaces it instead of being
				// added after it.
				if( listBoxRegistedId.Items.Count == 1 && (String)listBoxRegistedId.Items[0] == "" )
				{
					listBoxRegistedId.Items[0] = id;
				}
				else
				{
					listBoxRegistedId.Items.Add(id);
				}
			}
		}

		//---------------------------------------------------------------
		// リストボックスのダブルクリックイベント
		//---------------------------------------------------------------
		private void listBoxRegistedId_DoubleClick(object sender, System.EventArgs e)
		{
			// The blank placeholder entry that the list starts with is no ID, so it opens nothing.
			if( String.IsNullOrEmpty((String)listBoxRegistedId.SelectedItem) )
			{
				return;
			}
			long id = long.Parse((String)listBoxRegistedId.SelectedItem);
			Item item = null;

			if( itemHolder.ContainsKey(id) )
			{
				item = (Item)itemHolder[id];
			}
			else
			{
				// An ID in the list that has no Item gets a blank one, which is added to the table
				// only if the dialog closes with OK.
				item = new Item(id, "", "", "", "", "", Separator);
			}

			ItemForm iform = new ItemForm(item);
			DialogResult result = iform.ShowDialog();

			// On OK, the same Item object that was handed to the dialog is stored under the ID.
			if( result == DialogResult.OK )
			{
				if( itemHolder.ContainsKey(id) )
				{
					itemHolder[id] = item;
				}
				else
				{
					itemHolder.Add(id, item);
				}
			}

			iform.Dispose();
		}

		//---------------------------------------------------------------
		// 項目情報の保存
		//---------------------------------------------------------------
		private void SaveItems()
		{
			/*
				項目Fileの構造

				登録idTAB名称TAB起動時プログラムTAB起動時オプション(&で区切る)TAB終了時プログラムTAB終了時オプション(&で区切る)
			*/
			StreamWriter sw = new StreamWriter(itemFileName, false);	//UTF-8
			try
			{
				foreach( Item item in itemHolder.Values )
				{
					if( item == null )
					{
						break;
					}

					String opsStart = null;
					String opsEnd = null;

					// Each option is preceded by Separator, and the leading one is removed below:
					// "-a" and "b" give "&-a&b", then "-a&b".
					foreach(String ops in item.optionsStart)
					{
						opsStart = opsStart + Separator + ops;
					}
					foreach(String ops in item.optionsEnd)
					{
						opsEnd = opsEnd + Separator + ops;
					}

					// 最初の文字が区切り文字なら取る
					opsStart = Regex.Replace(opsStart, "^" + Separator, "");
					// '&' has no special meaning in a regular expression, so the pattern "^&"
					// removes one leading ampersand and nothing else; changing Separator to a
					// character such as '.' or '|' would change what this pattern matches.
					opsEnd = Regex.Replace(opsEnd, "^" + Separator, "");

					// One line per Item, with the fields ID, name, start program, start options,
					// end program and end options separated by tabs, in the order LoadItems reads
					// them back by position.
					String line = String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", item.id, item.name, item.programStart, opsStart, item.programEnd, opsEnd );

					sw.WriteLine( line );
				}
			}
			catch( Exception e )
			{
				PrintMessage(e.ToString());
			}
			// The writer is closed after the catch, so whatever was written is flushed even if
			// writing an item failed partway.
			sw.Close();
		}

		//---------------------------------------------------------------
		// 項目情報の読み込み
		//---------------------------------------------------------------
		private void LoadItems()
		{
			// A missing file leaves the table empty and the list holding only its placeholder
			// entry.
			if ( File.Exists(itemFileName) == false )
			{
				return;
			}

			// A StreamReader built from a path reads UTF-8 unless the file starts with a byte
			// order mark for another encoding, which matches what the writer produces by default.
			StreamReader sr = new StreamReader(itemFileName);	//システムの既定文字コード
			try
			{
				String line;
				while((line = sr.ReadLine()) != null)
				{
					String[] strs = line.Split( new Char[]{'\t'} );

					if ( strs.Length >= 3 )
					{
						long   id    = long.Parse(strs[0]);
						String name = strs[1];
						String prog = strs[2];
						String ops  = strs[3];
						String pend = strs[4];
						String oend = strs[5];

						// Hashtable.Add throws on a repeated ID, and long.Parse throws on a
						// non-number; in both cases the catch below logs the error and no later
						// lines are loaded.
						itemHolder.Add(id, new Item(id, name, prog, ops, pend, oend, Separator) );

						// As in buttonRegister_Click, the first loaded ID replaces the placeholder
						// entry.
						if( listBoxRegistedId.Items.Count == 1 && (String)listBoxRegistedId.Items[0] == "" )
						{
							listBoxRegistedId.Items[0] = strs[0];
						}
						else
						{
							listBoxRegistedId.Items.Add(strs[0]);
						}

					}
				}
			}
			catch( Exception e )
			{
				PrintMessage(e.ToString());
			}

			sr.Close();
		}

		//---------------------------------------------------------------
		// エラーコード情報を表示する
		//---------------------------------------------------------------
		private void PrintError()
		{
			Int32 errorType = 0;
			Int32 rw_error_type = 0;
			Boolean ok = false;

			// Both codes describe the most recent failure; the helpers call PrintError right after
			// the call that failed.
			ok = get_last_error_types( ref errorType, ref rw_error_type);
			if( !ok )
			{
				PrintMessage("Error:エラー情報の取得に失敗しました");
				return;
			}

			// An empty reader during polling reports "card not found", so it returns here without
			// logging, which keeps the debug box from filling every 250 ms.
			if(rw_error_type == FelicaRWErrors.RW_CARD_NOT_FOUND ) { return; }

			PrintMessage("Error:エラー情報は以下のとおりです");

			// A code of 0 means that layer reported nothing; the "no error" codes, 1000 and 100,
			// are not 0 and are still printed.
			if( errorType != 0 )
			{
				PrintMessage("Felica: " + GetFelicaErrorMessage(errorType) );
			}

			if( rw_error_type != 0 )
			{
				PrintMessage("RW: " + GetFelicaRwErrorMessage(rw_error_type) );
			}
		}

		//---------------------------------------------------------------
		// デバック欄にメッセージを表示する
		//---------------------------------------------------------------
		internal void PrintMessage( String m , params Object[] args)
		{
			String message = String.Format(m, args);
			// Only the UI thread may change the control, so a message from the polling or event
			// worker is handed to it in order, without waiting; once the window is gone it is dropped.
			if( textBoxDebug.InvokeRequired )
			{
				try
				{
					// Posting again with "{0}" keeps braces in the already formatted text, such as
					// those in exception text, from being read as format items a second time.
					textBoxDebug.BeginInvoke(new MethodInvoker(delegate { PrintMessage("{0}", message); }));
				}
				catch(InvalidOperationException)
				{
				}
				return;
			}
			// New messages go on top.
			textBoxDebug.Text = message + "\r\n" + textBoxDebug.Text;
		}

		//---------------------------------------------------------------
		// 状態に応じたコンポーネント状態の切り替え
		//---------------------------------------------------------------
		private void ChangeComponentState(Modes m)
		{
			// Each mode enables a fixed set of buttons. None enables only Init; Init adds Open;
			// Open enables Close, single read and continuous start; Read enables single read and
			// Stop and turns off Close, so the reader is not closed under the polling thread. Init
			// stays enabled in every mode.
			mode = m;

			switch( mode )
			{
				case Modes.None:
					buttonClose.Enabled = false;
					buttonOpen.Enabled = false;
					buttonRead.Enabled = false;
					buttonReadStart.Enabled = false;
					buttonReadStop.Enabled = false;
					buttonInit.Enabled = true;
					break;

				case Modes.Init:
					buttonClose.Enabled = false;
					buttonOpen.Enabled = true;
					buttonRead.Enabled = false;
					buttonReadStart.Enabled = false;
					buttonReadStop.Enabled = false;
					buttonInit.Enabled = true;
					break;

				case Modes.Open:
					buttonClose.Enabled = true;
					buttonOpen.Enabled = false;
					buttonRead.Enabled = true;
					buttonReadStart.Enabled = true;
					buttonReadStop.Enabled = false;
					buttonInit.Enabled = true;
					break;

				case Modes.Read:
					buttonClose.Enabled = false;
					buttonOpen.Enabled = false;
					buttonRead.Enabled = true;
					buttonReadStart.Enabled = false;
					buttonReadStop.Enabled = true;
					buttonInit.Enabled = true;
					break;
			}
		}

		/// <summary>
		/// Keeps the low byte of each char and drops the high one, giving one byte per char, so
		/// "AB" gives {0x41, 0x42}. This depends on BitConverter returning the low byte first, as
		/// it does on little-endian machines.
		/// </summary>
		private Byte[] ConvertStrToBytes(String str)
		{
			//文字列をバイト配列に変換する
			Byte[][] buffer = new Byte[str.Length][];
			Byte[] bytes = new Byte[str.Length];
			char[] chars = str.ToCharArray(0, str.Length);
			int offset = 0;
			for( int i = 0 ; i < chars.Length ; i++ )
			{
				buffer[i] = BitConverter.GetBytes(chars[i]);

				// buffer[i].Length is 2 for a char, so this loop copies one byte each time.
				for( int j=0 ; j < buffer[i].Length - 1 ; j++)
				{
					bytes[offset+j] = buffer[i][j];
				}

				offset = offset + buffer[i].Length - 1;
			}
			return bytes;
		}

		/// <summary>
		/// Turns each of the first length bytes into the char with the same code, with no text
		/// decoding, so the byte 0xE9 becomes U+00E9 and zero bytes become NUL chars.
		/// </summary>
		private String ConvertBytesToStr(Byte[] bytes,int length)
		{
			char[] c = new char[length] ;
			for( int i = 0 ; i < length ; i++ )
			{
				c[i] = Convert.ToChar(bytes[i]);
			}
			String s = new String(c);
			return s;
		}

		//---------------------------------------------------------------
		// メイン処理
		//---------------------------------------------------------------
		[STAThread]
		static void Main()
		{

			// Windows Forms requires the single-threaded apartment that STAThread marks; closing
			// the form disposes it, and Dispose saves the items and shuts the reader down.
			Application.Run(new Form1());
		}

		/// <summary>
		/// Delete removes the selected ID from both the list and the table, which drops its
		/// programs, and SaveItems then leaves it out of items.txt.
		/// </summary>
		private void listBoxRegistedId_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if( e.KeyCode == Keys.Delete )
			{
				// An index of -1 means nothing is selected.
				int index = listBoxRegistedId.SelectedIndex;
				// The blank placeholder entry is no ID, so it stays.
				if( index < 0 || String.IsNullOrEmpty((String)listBoxRegistedId.Items[index]) )
				{
					return;
				}
				long id = long.Parse( (String)listBoxRegistedId.Items[index] );
				if( listBoxRegistedId.Items[index] != null )
				{
					if ( itemHolder.Contains(id) )
					{
						itemHolder.Remove(id);
					}

					// After the last ID is removed the list is empty, with no placeholder, so the
					// next registration is simply added.
					listBoxRegistedId.Items.RemoveAt(index);
				}
			}
		}
		//---------------------------------------------------------------
		// 状態定義
		//---------------------------------------------------------------
		private enum Modes
		{
			/// <summary>
			/// Button states in the order they are reached: None before the library is ready, Init
			/// once it is, Open with a reader connected, and Read while the polling thread runs.
			/// </summary>
			None,
			Init,
			Open,
			Read
		}
	}
}
