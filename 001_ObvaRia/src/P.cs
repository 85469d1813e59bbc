namespace ObvaRia;

public static class P {
	public static bool 除錯 => AppEnvironment.除錯;

	public static void bug(string message) => Console.Error.WriteLine(message);

	public static string 軟路(string name) => Path.Combine(AppContext.BaseDirectory, name);

	public static string 書路(string name) => Path.Combine(AppContext.BaseDirectory, name);

	// ObvaRia.ebk is the product's packed settings; it is not decoded here.
	public static string 鴨煲字串(string path, string key, in bool flag) =>
		throw new NotSupportedException($"{Path.GetFileName(path)} is not decoded");
}
