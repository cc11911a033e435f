// Stands in for Visual Studio's language-client host (ILanguageClientBroker), in the order its
// documentation gives: OnLoadedAsync, the client's StartAsync, ActivateAsync for the connection,
// JSON-RPC over it, AttachForCustomMessageAsync, the initialize request, the initialized notification,
// then OnServerInitializedAsync (OnServerInitializeFailedAsync on failure).
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;

namespace Stubs.VisualStudio
{
    /// <summary>
    /// Loads a language client by hooking its StartAsync and StopAsync events and then calling
    /// OnLoadedAsync. On start it activates the client and wraps the returned streams in a
    /// header-delimited JSON-RPC connection, kept in Rpc. It then attaches any custom-message
    /// target and sends initialize and initialized before OnServerInitializedAsync. An exception
    /// hands the last stage reached to OnServerInitializeFailedAsync. Stop sends shutdown and exit
    /// over the connection made last.
    /// </summary>
    [Export(typeof(ILanguageClientBroker))]
    public sealed class LanguageClientBroker : ILanguageClientBroker
    {
        private sealed class InitializationInfo : ILanguageClientInitializationInfo
        {
            public string StatusMessage { get; set; }
            public Exception InitializationException { get; set; }
            public bool IsInitialized => false;
            public InitializationStatus Status { get; set; }
        }

        public Action<string> Log { get; set; } = Console.WriteLine;

        /// <summary>
        /// The connection of the client loaded last.
        /// </summary>
        public JsonRpc Rpc { get; private set; }

        public Task LoadAsync(ILanguageClientMetadata metadata, ILanguageClient client)
        {
            client.StartAsync += async (sender, args) => await StartAsync(client);
            client.StopAsync += async (sender, args) =>
            {
                var rpc = Rpc;
                if (rpc != null)
                {
                    await rpc.InvokeAsync("shutdown");
                    await rpc.NotifyAsync("exit");
                    rpc.Dispose();
                }
            };
            Log($"[language client host] loading {client.Name}");
            return client.OnLoadedAsync();
        }

        private async Task StartAsync(ILanguageClient client)
        {
            var stage = InitializationStatus.ActivatingLanguageClient;
            try
            {
                var connection = await client.ActivateAsync(CancellationToken.None);
                if (connection == null)
                {
                    Log("[language client host] the client gave no connection");
                    return;
                }
                stage = InitializationStatus.CreatingJsonRpcObject;
                var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(connection.Writer, connection.Reader, new JsonMessageFormatter()));
                Rpc = rpc;
                stage = InitializationStatus.AttachingRpcObjectForCustomMessaging;
                if (client is ILanguageClientCustomMessage2 custom)
                {
                    await custom.AttachForCustomMessageAsync(rpc);
                    if (custom.CustomMessageTarget != null)
                    {
                        rpc.AddLocalRpcTarget(custom.CustomMessageTarget);
                    }
                }
                stage = InitializationStatus.StartingJsonRpcConnection;
                rpc.StartListening();
                stage = InitializationStatus.SendingInitializeRequest;
                await rpc.InvokeWithParameterObjectAsync<JToken>("initialize", new
                {
                    processId = Process.GetCurrentProcess().Id,
                    rootUri = (string)null,
                    capabilities = new { },
                    initializationOptions = client.InitializationOptions,
                });
                stage = InitializationStatus.SendingInitializedNotification;
                await rpc.NotifyWithParameterObjectAsync("initialized", new { });
                Log("[language client host] server initialized");
                await client.OnServerInitializedAsync();
            }
            catch (Exception ex)
            {
                Log($"[language client host] initialize failed: {ex.GetBaseException().Message}");
                await client.OnServerInitializeFailedAsync(new InitializationInfo
                {
                    Status = stage,
                    StatusMessage = ex.GetBaseException().Message,
                    InitializationException = ex,
                });
            }
        }
    }
}
