// The program's SignalR connections (hubs mapped by Startup): /hubs/reportCompleted tells the user
// when a queued, downloaded or re-run report has finished (and refreshes the completed grid);
// /hubs/userPresence keeps the user counted as online.
(function () {
    function start() {
        var completed = new signalR.HubConnectionBuilder().withUrl('/hubs/reportCompleted').withAutomaticReconnect().build();
        completed.on('CompletedAsync', function (message) {
            DevExpress.ui.notify(message, 'success', 8000);
            $('#completedGridDx').each(function () { $(this).dxDataGrid('instance').refresh(); });
        });
        completed.start();

        var presence = new signalR.HubConnectionBuilder().withUrl('/hubs/userPresence').withAutomaticReconnect().build();
        presence.start().then(function () {
            setInterval(function () { presence.invoke('Heartbeat'); }, 30000);
        });
    }

    $(function () {
        if (window.signalR) {
            start();
        } else {
            $.getScript('/lib/microsoft-signalr/signalr.min.js', start);
        }
    });
})();
