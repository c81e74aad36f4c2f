namespace Talvavan.BRIVETOR
{
    /// <summary>
    /// The options of the command line ("-name"); CmdLine.Alias maps the short forms to these names.
    /// Log, Version, Config, UserArgs and Branch take the next word as their value.
    /// </summary>
    public enum clOptions
    {
        None,
        Help, Version, Sfx, Service, Log, Config, UserArgs, Branch,
        Silent, Passive, Reduced, Interactive, Force, NoCheck, Verbose, Console,
        Wait     // start: wait for the application and return its exit code
    }
}
