// The framework's start finds this host's registers and runs them.
AgileLabs.WebApp.AgileLabsWebApp.Build(args).Run();
