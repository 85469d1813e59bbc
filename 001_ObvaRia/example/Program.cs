using ObvaRia;

AppEnvironment.命參登記();
if (args.Contains("agree")) AppEnvironment.同意合約 = true;

Console.WriteLine($"本程={AppEnvironment.本程}");
Console.WriteLine($"軟型={AppEnvironment.軟型}");
Console.WriteLine($"軟型離線={AppEnvironment.軟型離線}");
Console.WriteLine($"遠址={AppEnvironment.遠址}");
Console.WriteLine($"遠座={AppEnvironment.遠座}");
Console.WriteLine($"服域={AppEnvironment.服域}");
Console.WriteLine($"服埠={AppEnvironment.服埠}");
Console.WriteLine($"IS軟裁={AppEnvironment.IS軟裁}");
Console.WriteLine($"IS服裁={AppEnvironment.IS服裁}");
Console.WriteLine($"同意合約={AppEnvironment.同意合約}");
Console.WriteLine($"保固={AppEnvironment.保固}");
