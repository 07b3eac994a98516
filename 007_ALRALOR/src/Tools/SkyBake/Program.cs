namespace ALRALOR.Tools.SkyBake;

/// <summary>The SkyBake command line: every command is run by <see cref="SkyBakeCli.Run"/>.</summary>
public static class Program
{
    public static int Main(string[] args) => SkyBakeCli.Run(args, Console.Out, Console.Error);
}
