namespace Caldelia.Manager;

/// <summary>Command-line options: <c>--web-host-dir PATH</c>.</summary>
internal sealed class ManagerOptions
{
    public string? WebHostDirectory { get; set; }

    public static ManagerOptions Parse(string[] args)
    {
        var options = new ManagerOptions();
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--web-host-dir", StringComparison.OrdinalIgnoreCase))
                options.WebHostDirectory = args[++i];
        }
        return options;
    }
}
