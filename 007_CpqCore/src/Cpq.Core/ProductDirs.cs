namespace Cpq.Core;

public static class ProductDirs { public static string LocalAppData => ""; }
