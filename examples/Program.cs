// Usage: Examples logging [environment] | tracing | dllevents | plugin [configuration]
switch (args.FirstOrDefault())
{
    case "logging":
        Logging.Run(args.ElementAtOrDefault(1) ?? "production");
        break;
    case "tracing":
        ProcessTracing.Run();
        break;
    case "dllevents":
        DllEvents.Run();
        break;
    case "plugin":
        PluginHost.Run(args.ElementAtOrDefault(1) ?? "{}");
        break;
    default:
        Console.WriteLine("Usage: Examples logging [environment] | tracing | dllevents | plugin [configuration]");
        break;
}
