// The ASP.NET Core SignalR client (npm @microsoft/signalr, copied into wwwroot/lib by the build):
// loads it in place when the page has not loaded it yet.
if (!window.signalR) {
    document.write('<script src="/lib/microsoft/signalr/signalr.min.js"><\/script>');
}
