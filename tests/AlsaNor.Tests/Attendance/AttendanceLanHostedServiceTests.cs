/*
 * Starts the LAN hosted service while another listener holds its base port. It checks that the
 * service binds a fallback port and answers /hello with ok true. It also checks that
 * AttendanceStatus tracks starting and stopping.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AlsaNor.Attendance.Hosting;

namespace AlsaNor.Tests.Attendance;

public sealed class AttendanceLanHostedServiceTests
{
    [Fact]
    public async Task Starts_on_loopback_moves_past_a_taken_port_and_answers_hello()
    {
        // Port 0 lets the OS choose a free loopback port. The rig's base port is then already
        // taken, so the service must move on.
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        int takenPort = ((IPEndPoint)taken.LocalEndpoint).Port;
        await using var rig = new AttendanceRig(basePort: takenPort);
        IHostedService service = rig.Services.GetServices<IHostedService>().OfType<AttendanceLanHostedService>().Single();
        var status = rig.Services.GetRequiredService<AttendanceStatus>();

        await service.StartAsync(CancellationToken.None);
        try
        {
            Assert.True(status.IsRunning, status.FailureMessageArabic);
            int port = status.BoundPort!.Value;
            // The bound port must be one of the fallback ports after the taken one, never the
            // taken port itself.
            Assert.InRange(port, takenPort + 1, takenPort + AttendanceLanOptions.DefaultFallbackPortCount);

            using var http = new HttpClient();
            using JsonDocument hello = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/hello"));
            Assert.True(hello.RootElement.GetProperty("ok").GetBoolean());
        }
        finally
        {
            // The service stops in finally, so a failed assertion does not leave the listener
            // bound.
            await service.StopAsync(CancellationToken.None);
        }

        // After the stop, the shared status reports that the server is no longer running.
        Assert.False(status.IsRunning);
    }
}
