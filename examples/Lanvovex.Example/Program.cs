// Example: the licence client against a licence server (by default the stand-in on port 5080),
// then, on Windows, the checkup's machine facts. Arguments: [server url] [licence key]
using FenteVel.Core;
using Lanvovex.Licensing;

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
var license = new LicenseManager(api: new LicenseApi(url));
Console.WriteLine($"Start-up: {license.Status}, plan {license.PlanLabel}. {license.Message}");

// A key is activated only when a second argument is given; a refusal arrives as
// LicenseApiException and is printed, so the run still goes on to sign-in.
if (args.Length > 1)
{
    try { await license.ActivateKeyAsync(args[1]); Console.WriteLine($"Activated: {license.PlanLabel}"); }
    catch (LicenseApiException e) { Console.WriteLine($"Activate: refused, {e.Code}: {e.Message}"); }
}

// The callback prints each pairing code with its link as the sign-in hands them over.
await license.SignInWithDiscordAsync(true, (code, link) => Console.WriteLine($"Pairing code {code}: open {link}"));
Console.WriteLine($"Signed in as {license.AccountName}. {license.Message}");
Console.WriteLine($"Devices on the account: {(await license.DevicesAsync()).Count}");
// Only the Error of the module load result is printed.
Console.WriteLine($"Pro module: {(await new ModuleLoader().LoadAsync(license)).Error}");
await license.SignOutAsync();
// SignedIn is read after sign-out to show the state it leaves.
Console.WriteLine($"Signed out: SignedIn {license.SignedIn}");

// The machine checks run only on Windows.
if (OperatingSystem.IsWindows())
{
    var maker = Machine.Maker();
    Console.WriteLine($"Maker: {maker.Manufacturer} {maker.Model}, apps: {string.Join(", ", maker.Apps)}");
    Console.WriteLine($"Memory: {Machine.Memory()}");
    Console.WriteLine($"Background recording: {Machine.BackgroundRecordingOn()}");
    // The checked drive is the one holding the folder the program runs from.
    Console.WriteLine($"Drive: {Machine.DriveOf(AppContext.BaseDirectory)}");
    // A null suggestion for the manufacturer prints as "none".
    Console.WriteLine($"Suggested app: {Machine.MakerAppFor(maker.Manufacturer) ?? "none"}");
}
