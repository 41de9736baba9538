/*
 * Loads a language's string table from an .ini file beside the executable and serves entries by
 * integer id. Setting Lang normalises the culture name, stores it and reloads the table through
 * ReadIniFile, which may switch to en-US when no file exists. GetString and TextDirection then
 * read that shared state, so Lang must be set before GetString returns anything but empty strings.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Linq;
using System.Text;

namespace Mellaza.Managers
{
	public static class TranslationManager
	{
		static private string _Lang = "";
		static private Hashtable key2string = new Hashtable();

		/// <summary>
		/// Keys are stored as the decimal text of an int, so a file line ITEM007 is found by
		/// GetString(7). A missing id is logged and yields an empty string.
		/// </summary>
		static public string GetString(int item)
		{
			string key = item.ToString();
			if (key2string.Contains(key))
			{
				return (String)key2string[key];
			}
			LogManager.LogMsg( LogManager.E_LEVEL.EXCEPTION, string.Format("  TranslationManager.GetString({0})", item ) );
			return "";
		}

		static public string LangFile
		{
			get
			{
				return (AppDomain.CurrentDomain.BaseDirectory + "Strings\\" + _Lang + ".ini");
			}
		}


		static public string Lang
		{
			get { return _Lang; }
			set
			{
				LogManager.LogMsg( LogManager.E_LEVEL.NORMAL, string.Format( "--- start ---" ) );
				LogManager.LogMsg( LogManager.E_LEVEL.NORMAL, string.Format( "    [IN] Lang = {0}", value ));
				String Lang = value;
				try
				{
					System.Globalization.CultureInfo culture_info = new System.Globalization.CultureInfo( value );
					String ParentName = culture_info.Parent.Name;
					// An empty parent means a neutral culture such as fr, which
					// CreateSpecificCulture expands to a region form such as fr-FR.
					if ( ParentName == "" )
					{
						Lang = System.Globalization.CultureInfo.CreateSpecificCulture(Lang).Name;
					}
					else
					{
						// A specific culture whose name begins with its parent's, such as fr-CA,
						// is replaced by the parent's default region, fr-FR. When the parent name
						// is not a prefix, the value is kept as given.
						if( !Lang.StartsWith( ParentName ) ) ParentName = "";
						if( ParentName != "" ) Lang = System.Globalization.CultureInfo.CreateSpecificCulture( culture_info.Parent.Name).Name;
					}
				}
				catch (Exception Ex)
				{
					LogManager.LogException("TranslationManager.Lang", Ex);
					// An unrecognised culture name falls back to this default.
					Lang = "en-us";
					LogManager.LogMsg( LogManager.E_LEVEL.NORMAL, string.Format( "    [SET] Lang = {0}", Lang));
				}
				// _Lang is set before reading so that ReadIniFile's en-US fallback, which
				// overwrites _Lang, is not undone.
				_Lang = Lang;
				ReadIniFile( Lang );
				LogManager.LogMsg( LogManager.E_LEVEL.NORMAL, string.Format( "--- end ---" ));
			}
		}


		/// <summary>
		/// get the direction of the text flow and return as a FlowDirection enumerator type.
		/// </summary>
		static public FlowDirection TextDirection
		{
			get
			{
				String lang = _Lang;
				lang = lang.ToLower();
				if (lang.StartsWith("ar") || lang.StartsWith("he"))
				{
					return FlowDirection.RightToLeft;
				}
				else
				{
					return FlowDirection.LeftToRight;
				}
			}
		}

		static private void ReadIniFile( string Lang )
		{
			LogManager.LogMsg( LogManager.E_LEVEL.NORMAL, string.Format( "--- start ---" ) );
			LogManager.LogMsg( LogManager.E_LEVEL.NORMAL, string.Format( "    [IN] Lang = {0}", Lang));
			// The table is cleared first so ids from the previous language never carry over into
			// the new one.
			key2string.Clear();

			string LangPath = AppDomain.CurrentDomain.BaseDirectory + "Strings\\" + Lang + ".ini";
			if( !File.Exists( LangPath ))
			{
				LogManager.LogMsg( LogManager.E_LEVEL.NORMAL, string.Format("File \"{0}\" is not found - using Eng as default lang", LangPath ));
				LangPath = AppDomain.CurrentDomain.BaseDirectory + "Strings\\" + "en-US" + ".ini";
				_Lang = "en-US";
			}

			string[] lineOfDatas = null;
			// If the en-US file is absent too, the table stays empty and every GetString call
			// returns an empty string.
			if( File.Exists( LangPath ))
			{
				var iniData = new System.Collections.Generic.List<string>();
				using (StreamReader sr = new StreamReader(LangPath))
				{
					Int32 i = 0;
					string line;
					while ((line = sr.ReadLine()) != null)
					{
						try
						{
							i++;
							iniData.Add(line);
						}
						catch (Exception Ex)
						{
							LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, string.Format("Line {0} - {1}", i, Ex.Message));
							LogManager.LogException("TranslationManager.ReadIniFile", Ex);
						}

						line = "";
					}
				}

				lineOfDatas = new string[iniData.Count];
				for (int i = 0; i < iniData.Count; i++)
				{
					lineOfDatas[i] = iniData[i];
				}
			}
			else
			{
				LogManager.LogMsg( LogManager.E_LEVEL.NORMAL, string.Format( "File \"{0}\" is not found. Using file in resources instead.", LangPath ) );
				lineOfDatas = new string[0];
			}

			for (int index = 0; index < lineOfDatas.Length; index++)
			{
				string item = "";
				try
				{
					item = lineOfDatas[index];
					if (item.Length == 0) continue;

					// The prefix test ignores case, and the ToUpper below makes item5 parse the
					// same as ITEM5.
					if (!item.StartsWith("ITEM", System.StringComparison.OrdinalIgnoreCase)) continue;

					// Splits at the first equals sign, so ITEM12=Save = OK gives key 12 and the
					// value Save = OK, with its spaces kept.
					int loc = item.IndexOf("=");
					if (loc == -1)
					{
						throw new Exception("Equal sign isn't found.");
					}
					System.Globalization.CultureInfo culture_info = new System.Globalization.CultureInfo("en-US");
					// int.Parse tolerates surrounding spaces, so ITEM 12 =x also gives 12.
					// Non-numeric text throws, and that line is skipped.
					int key = int.Parse(item.Substring(0, loc).ToUpper(culture_info).Replace("ITEM", ""));

					string val = item.Substring(loc + 1);

					// Hashtable.Add throws on a repeated id, so the first occurrence wins and
					// later ones are logged and skipped.
					key2string.Add(key.ToString(), val);
				}
				catch (Exception Ex)
				{
					// The logged index is zero-based.
					LogManager.LogMsg( LogManager.E_LEVEL.EXCEPTION, string.Format("Line {0} - {1}", index, Ex.Message));
					LogManager.LogException("TranslationManager.ReadIniFile", Ex);
				}

			}

			LogManager.LogMsg( LogManager.E_LEVEL.NORMAL, string.Format( "--- end ---" ) );
		}
	}
}
