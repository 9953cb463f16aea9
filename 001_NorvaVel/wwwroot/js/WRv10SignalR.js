// The program's SignalR connection to /hubs/reportCompleted (mapped by Startup): tells the user
// when a queued, downloaded or re-run report has finished (and refreshes the completed grid).
// The layout loads the SignalR client and keeps the /hubs/userPresence connection.
$(function () {
    var completed = new signalR.HubConnectionBuilder().withUrl('/hubs/reportCompleted').withAutomaticReconnect().build();
    completed.on('CompletedAsync', function (message) {
        DevExpress.ui.notify(message, 'success', 8000);
        $('#completedGridDx').each(function () { $(this).dxDataGrid('instance').refresh(); });
    });
    completed.start();
});
