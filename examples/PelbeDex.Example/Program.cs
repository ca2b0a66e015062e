/*
 * Runs one plugin registration attempt from the command-line arguments. It checks the key, then
 * builds a retry policy from the default reconnect delays. With a fourth argument it shows the
 * screen for that failure; otherwise it records success and prints the chat URI and an idle status
 * message. Exit codes are 2 for missing arguments, 1 for a bad key and 0 otherwise.
 */
using System.Globalization;
using System.Text.Json;
using PelbeDex.Revit.Contracts;
using PelbeDex.Revit.Contracts.Bridge;
using PelbeDex.Revit.Contracts.Runtime;

// What the add-in does with the libraries on a registration attempt, driven by the arguments:
// <access key> <server base URL> <chat session token> [registration failure message]
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: PelbeDex.Example <access key> <server base URL> <chat session token> [registration failure message]");
    return 2;
}

// The normalized key is discarded, since only whether it parses matters here.
if (!RevitSystemAccessKey.TryNormalize(args[0], out _))
{
    Console.Error.WriteLine(RevitSystemAccessKey.FormatHint);
    return 1;
}

// The default delays are stored as strings, so they are parsed with the invariant culture to keep
// a decimal point from being misread.
var retryPolicy = new RegistrationRetryPolicy(
    TimeSpan.FromSeconds(double.Parse(RevitSettingsDefaults.DefaultServerReconnectInitialDelaySeconds, CultureInfo.InvariantCulture)),
    TimeSpan.FromSeconds(double.Parse(RevitSettingsDefaults.DefaultServerReconnectMaxDelaySeconds, CultureInfo.InvariantCulture)));

if (args.Length > 3)
{
    // The server counts as having answered, so the message alone picks the classification. A
    // single key rejection still gives a Connecting snapshot, because only the fifth in a row
    // switches to KeyRejected.
    var classification = RegistrationFailureClassifier.Classify(serverAnswered: true, args[3]);
    var screen = PluginScreenPresenter.Present(retryPolicy.RecordFailure(classification, args[3]));
    Console.WriteLine(screen.Title);
    Console.WriteLine(screen.Message);
    // Screens without a second action, such as Connecting, leave that label null, and null labels
    // are skipped.
    foreach (var action in new[] { screen.PrimaryActionText, screen.SecondaryActionText })
    {
        if (action is not null)
        {
            Console.WriteLine("[" + action + "]");
        }
    }

    return 0;
}

retryPolicy.RecordSuccess();
// A null instance ID leaves that parameter out of the query, and the timestamp in milliseconds
// becomes the cache-bust value.
var chatUri = BackendChatUriBuilder.Build(
    new Uri(args[1], UriKind.RelativeOrAbsolute),
    revitInstanceId: null,
    args[2],
    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
Console.WriteLine(chatUri);
Console.WriteLine(JsonSerializer.Serialize(BridgeMessage.Status(AgentStates.Idle), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
return 0;
