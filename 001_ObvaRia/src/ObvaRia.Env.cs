/*
 * Resolves application settings by key through a chain of sources, where each source is tried only
 * when the one before it returned an empty string. The order is in-memory overrides, then
 * command-line values, the state file, the plain ini file, the packed ebk entry, and finally
 * hardcoded defaults. The two validity dates use a reversed order that reads the packed file
 * first. Setters either store an in-memory override or rewrite the state file. 命參登記 must run
 * before any read for command-line arguments to take effect.
 */
using System.Text;
using Microsoft.Extensions.Configuration;

namespace ObvaRia;

public static class AppEnvironment {
	//### _ObvaRia.ini:

	public static string 書址 => "http://localhost:24680";
	public static string 本程 => Path.GetFileNameWithoutExtension(Environment.ProcessPath);
	public static bool 除錯 => false;
	public static string 保固 => 軟設INV("保固");
	public static string 保鮮 => 軟設INV("保鮮");
	public static string 遠址 { get => 軟設("遠址"); set => 程設("遠址", value); }
	public static string 遠座 { get => 軟設("遠座"); set => 程設("遠座", value); }
	public static bool    IS軟裁 => 軟設("軟裁") == "是";
	public static bool    IS服裁 => 軟設("服裁") == "是";
	public static string 軟型  => 軟設("軟型");
	public static bool    軟型線上機 => 軟設("軟型") == "線上機";
	public static bool    軟型離書機 => 軟設("軟型") == "離書機";
	public static bool    軟型考師機 => 軟設("軟型") == "考師機";
	public static bool    軟型離師機 => 軟設("軟型") == "離師機";
	public static bool    軟型考生機 => 軟設("軟型") == "考生機";
	/// <summary>
	/// Only 離書機 and 離師機 count as offline, so an unknown type string counts as online.
	/// </summary>
	public static bool    軟型離線   => 軟型 is "離書機" or "離師機";
	public static bool    軟型在線   => !軟型離線;
	/// <summary>
	/// Wrapping both sides in commas forces a whole-name match. For example, 考師機 becomes ",考師機,"
	/// and is found, while a fragment like 師機 becomes ",師機," and is not.
	/// </summary>
	public static bool    不更  => ",離書機,考師機,".Contains("," + 軟型 + ",");
	public static bool    不網  => 不更;
	public static string 服埠 => 軟設("服埠");
	public static string 服域 => 軟設("服域");

	static string 軟設BY預設(string key) {
		if ("軟型"     == key) return "線上機";
		if ("保固"     == key) return "2028/12/31 23:59:59";
		if ("保鮮"     == key) return "2028/12/31 23:59:59";
		if ("遠址"     == key) return 軟型離線 ? $"http://{服域}:{服埠}" : P.除錯 ? "https://dev.obvaria.example" : "https://www.obvaria.example";
		if ("遠座"     == key) return 軟型離線 ? $"ws://{服域}:{服埠}"   : P.除錯 ? "wss://dev.obvaria.example" : "wss://www.obvaria.example";
		if ("服域"     == key) return "localhost";
		if ("服埠"     == key) return "24680";
		if ("同意合約" == key) return "否";
		if ("防毒排除" == key) return "";
		if ("軟跡版本" == key) return "";
		if ("軟裁" == key  ) return "是";
		if ("服裁" == key) return "否";
		// This point is reached for any key not listed above: it shows a message box, logs through
		// P.bug, and returns empty.
		System.Windows.Forms.MessageBox.Show($"未知軟設:key={key}");
		P.bug($"軟設BY預設: key={key}");
		return "";
	}

	/// <summary>
	/// Each source returns "" when it lacks the key or fails, so the first non-empty value wins. A
	/// value explicitly set to "" falls through to the next source.
	/// </summary>
	static string 軟設(string key) {
		string? s = 程設(key);
		if (s == "") s = 命參(key);
		if (s == "") s = 軟設BY軟跡(key);
		if (s == "") s = 軟設BY明檔(key);
		if (s == "") s = 軟設BY壓檔(key);
		if (s == "") s = 軟設BY預設(key);
		return s;
	}

	static string 軟設INV(string key) {
		string? s = 程設(key);
		if (s == "") s = 軟設BY壓檔(key);
		if (s == "") s = 軟設BY明檔(key);
		if (s == "") s = 軟設BY軟跡(key);
		if (s == "") s = 命參(key);
		if (s == "") s = 軟設BY預設(key);
		return s;
	}

	static string 軟設BY壓檔(string key) {
		try {
			var ebk = P.書路("ObvaRia.ebk");
			var sk = 軟設檔名();
			var flag = false;
			// Any failure while opening or reading the packed file is caught, and "" is returned
			// so the chain continues.
			var ini = P.鴨煲字串(ebk, sk, in flag);
			return 軟設BYSK(ini, key);
		} catch (Exception) {
			return "";
		}
	}

	static string 軟設BY明檔(string key) {
		try {
			var ini = File.ReadAllText(軟設檔名());
			return 軟設BYSK(ini, key);
		} catch (Exception) {
			return "";
		}
	}

	static string 軟設BY軟跡(string key) {
		try {
			var ini = File.ReadAllText(軟跡檔名());
			return 軟設BYSK(ini, key);
		} catch (Exception) {
			return "";
		}
	}

	/// <summary>
	/// Keys inside INI sections become "section:key", so a bare key here matches only entries
	/// outside any section.
	/// </summary>
	static string 軟設BYSK(string s, string key) {
		var stream = new MemoryStream(Encoding.UTF8.GetBytes(s));
		var config = new ConfigurationBuilder().AddIniStream(stream).Build();
		return config[key] ?? "";
	}

	static readonly Dictionary<string, string> DSS程設 = new();

	/// <summary>
	/// A non-null val is stored before reading. A missing key throws KeyNotFoundException, which is
	/// caught to give "".
	/// </summary>
	static string 程設(string key, string? val = null) {
		if (val != null) DSS程設[key] = val;
		try {
			return DSS程設[key] ?? "";
		} catch (Exception) {
			return "";
		}
	}

	/// <summary>
	/// Each argument is split at the first '=', and the argument list includes the executable path.
	/// For example, "serverjudge=no" stores "no" and sets 服裁 to 否, and any other value, including
	/// an empty one, gives 是. An argument with no '=' is stored whole with an empty value.
	/// </summary>
	public static void 命參登記() {
		foreach (var arg in Environment.GetCommandLineArgs()) {
			var eqPos = arg.IndexOf('=');
			var name = arg;
			var value = "";
			if (eqPos > 0) {
				name = arg.Substring(0, eqPos);
				value = arg.Substring(eqPos + 1);
			}
			程設(name,value);
			if (name == "serverjudge") {
				if (value == "0" || value == "false" || value == "no") value = "否"; else value = "是";
				程設("服裁",value);
			}
			else if (name == "clientjudge") {
				if (value == "0" || value == "false" || value == "no") value = "否"; else value = "是";
				程設("軟裁",value);
			}
			else {
				if (name == "start") value = "go";
				程設(name,value);
			}
		}
	}
	public static string 命參(string key) => 程設(key,null);

	static string 軟設檔名() => P.軟路("_ObvaRia.ini");

	//### _ObvaRia.sta:

	static string 軟跡檔名() => P.軟路("_ObvaRia.sta");

	/// <summary>
	/// The whole state file is reread, the key is updated, and every non-null entry is written back
	/// as key=value in UTF-8 without a BOM. If the file cannot be read or parsed, it is rebuilt
	/// from an empty set.
	/// </summary>
	static void 軟跡(string key, string val) {
		var ini = "";
		try {
			ini = File.ReadAllText(軟跡檔名());
		} catch (Exception) {
		}
		IConfiguration config;
		var stream = new MemoryStream(Encoding.UTF8.GetBytes(ini));
		try {
			config = new ConfigurationBuilder().AddIniStream(stream).Build();
		} catch (Exception) {
			config = new ConfigurationBuilder().AddInMemoryCollection().Build();
		}
		config[key] = val;
		using var writer = new StreamWriter(軟跡檔名(), false, new UTF8Encoding(false));
		foreach (var kvp in config.AsEnumerable()) {
			if (kvp.Value != null) writer.WriteLine($"{kvp.Key}={kvp.Value}");
		}
	}

	//### _ObvaRia.sta:

	public static bool 同意合約 { get => 軟設("同意合約") == "是"; set => 軟跡("同意合約", value ? "是" : "否"); }
	/// <summary>
	/// These setters write to the state file, which 軟設 checks right after in-memory and
	/// command-line values.
	/// </summary>
	public static string 防毒排除 { get => 軟設("防毒排除")	; set => 軟跡("防毒排除", value); }
	public static string 軟跡版本 { get => 軟設("軟跡版本")	; set => 軟跡("軟跡版本", value); }
}
