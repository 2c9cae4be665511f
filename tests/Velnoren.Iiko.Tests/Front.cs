/*
 * The till the tests run the core against: the host example's till.json loaded into the stand-in
 * till (FrontState, which sets the static PluginContext, so the tests run one at a time), a host
 * with a data directory of its own, and a started CoreRuntime over the real IikoTill. Ask sends
 * one gateway request to the runtime the way the channel does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Host;
using Velnoren.Iiko.Core;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velnoren.Iiko.Tests
{
    /// <summary>Ids of till.json.</summary>
    internal static class Ids
    {
        public static readonly Guid Cappuccino = new("0d000001-0000-4000-8000-000000000001");
        public static readonly Guid Pizza = new("0d000002-0000-4000-8000-000000000002");
        public static readonly Guid Borscht = new("0d000003-0000-4000-8000-000000000003");
        public static readonly Guid Caesar = new("0d000004-0000-4000-8000-000000000004");
        public static readonly Guid Mors = new("0d000005-0000-4000-8000-000000000005");
        public static readonly Guid Croissant = new("0d000006-0000-4000-8000-000000000006");
        public static readonly Guid TomatoSauce = new("0d000007-0000-4000-8000-000000000007");
        public static readonly Guid Cash = new("9a100001-0000-4000-8000-000000000001");
        public static readonly Guid KioskPay = new("9a100001-0000-4000-8000-000000000003");
        public static readonly Guid Bonus = new("0b7e3c52-1f4a-4d8e-9c2b-6a5f0e4d3b21");
        public static readonly Guid Offer = new("8c1d4e6f-2a3b-4c5d-8e9f-0a1b2c3d4e5f");
        // Prices of the terminal group's price category, else the base price, in minor units.
        public const long BorschtPrice = 38000, CaesarPrice = 42000, PizzaPrice = 59000;
        public const string AdminPin = "9999", CashierPin = "1111";
    }

    internal sealed class TestHost : ICoreHost
    {
        public string LoaderVersion => "1.0.0";
        public string CoreVersion => "1.0.0";
        public string DataDirectory { get; } = Directory.CreateTempSubdirectory("velnoren-tests-").FullName;
        public IReadOnlyList<string> FailedCoreVersions { get; } = Array.Empty<string>();
        public readonly List<string> Updates = new(), Restarts = new();

        public void Log(LogLevel level, string message, Exception? error = null) { }

        public bool RequestCoreUpdate(string version, out string refusal)
        {
            Updates.Add(version);
            refusal = $"core {version} not found";
            return false;
        }

        public void RequestHostRestart(string reason) => Restarts.Add(reason);
    }

    internal sealed class Front : IDisposable
    {
        public readonly FrontState State = new(Load());
        public readonly TestHost Host = new();
        public readonly CoreRuntime Runtime;

        /// <summary>Without a gateway the runtime's channel tries a port nobody listens on.</summary>
        public Front(Uri? gateway = null, string token = "")
        {
            // As CoreEntry starts it: the till logs into the same ring as the runtime.
            var recording = new RecordingHost(Host, new LogRing(2000));
            Runtime = new CoreRuntime(recording, new IikoTill(recording.Log), gateway ?? new Uri($"ws://127.0.0.1:{FreePort()}/till/v1/ws"), () => token);
            Runtime.Start();
        }

        public static FrontData Load() => JsonSerializer.Deserialize<FrontData>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "till.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } })!;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public HandlerResult Ask(string name, object payload) =>
            Runtime.HandleAsync(new InboundRequest(Guid.NewGuid(), name, JObject.FromObject(payload)), CancellationToken.None).Result;

        /// <summary>The answer's payload; the request must have succeeded.</summary>
        public JObject Ok(string name, object payload)
        {
            var result = Ask(name, payload);
            Assert.True(result.Error == null, result.Error?.Code + ": " + result.Error?.Message);
            return JObject.FromObject(result.Payload, Json.Serializer);
        }

        /// <summary>The answer's error; the request must have failed.</summary>
        public TillError Fail(string name, object payload)
        {
            var result = Ask(name, payload);
            Assert.NotNull(result.Error);
            return result.Error;
        }

        /// <summary>A kiosk order of one portion of each product, at the till's prices.</summary>
        public static object Kiosk(string number, long expectedTotal, params Guid[] products) => Kiosk(number, expectedTotal, null, products);

        public static object Kiosk(string number, long expectedTotal, object[] prepayments, params Guid[] products) => new
        {
            orderId = Guid.NewGuid(),
            expectedTotal,
            externalNumber = number,
            lines = Array.ConvertAll(products, p => new { lineId = Guid.NewGuid(), productId = p, amount = 1 }),
            prepayments = prepayments ?? Array.Empty<object>(),
        };

        public static object KioskPayment(long sum) => new { paymentId = Guid.NewGuid(), paymentTypeId = Ids.KioskPay, sum };

        public Guid Create(string number, long expectedTotal, params Guid[] products) =>
            (Guid)Ok("order.create", Kiosk(number, expectedTotal, products))["iikoOrderId"];

        public Guid CreatePaid(string number, long total, params Guid[] products) =>
            (Guid)Ok("order.create", Kiosk(number, total, new[] { KioskPayment(total) }, products))["iikoOrderId"];

        /// <summary>Turns the waiter on with the bonus and offer discount types and signs in with the PIN.</summary>
        public string SignIn(string pin = Ids.AdminPin)
        {
            EnableWaiter();
            return (string)Ok("waiter.auth", new { pin })["sessionKey"];
        }

        public void EnableWaiter() => Ok("settings.update", new
        {
            settings = new { waiterEnabled = true, loyaltyDiscountTypeId = Ids.Bonus, loyaltyOfferDiscountTypeId = Ids.Offer },
        });

        public void Dispose()
        {
            Runtime.Dispose();
            try { Directory.Delete(Host.DataDirectory, true); } catch (IOException) { }
        }
    }
}
