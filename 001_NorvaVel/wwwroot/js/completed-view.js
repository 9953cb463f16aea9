// Reports/Completed: the toolbar over the completed and queued results grid (open in a viewer,
// download, preview PRNX, show parameters, re-run, delete) and its refresh every 20 seconds.
$(function () {
    var grid = $('#completedGridDx').dxDataGrid('instance');
    var token = function () { return $('input[name="__RequestVerificationToken"]').first().val(); };
    var button = function (text) {
        return $('.wr-completed-command').filter(function () { return $(this).text().trim() === text; }).dxButton('instance');
    };
    var commands = ['Detail Grid', 'Summary Grid', 'Finished Report', 'Visualize', 'Download', 'Preview', 'Parameters', 'ReExecute', 'Delete Selected'];
    var selected = function () { return grid.getSelectedRowsData()[0]; };
    var ids = function (row) { return 'storageId=' + encodeURIComponent(row.Id) + '&roleId=' + encodeURIComponent(row.RoleId || ''); };

    function enable(row, rights) {
        var file = row && row.ExportFileType;
        var allowed = {
            'Detail Grid': rights.Details && !file, 'Summary Grid': rights.Summary && !file,
            'Finished Report': rights.Finished && !file, 'Visualize': rights.Visualize && !file,
            'Download': !!file, 'Preview': file === '.PRNX', 'Parameters': !!row, 'ReExecute': rights.ReExcute,
            'Delete Selected': row && row.IsDeleteEnabled
        };
        commands.forEach(function (c) { button(c).option('disabled', !allowed[c]); });
    }

    grid.on('selectionChanged', function (e) {
        var row = e.selectedRowsData[0];
        enable(row, {});
        if (!row) return;
        $.post('/Reports/CheckReportExecutionRights', { __RequestVerificationToken: token(), reportId: row.ReportViewId, storageId: row.Id })
            .done(function (rights) { if (selected() === row) enable(row, rights); });
    });

    ['Detail Grid', 'Summary Grid', 'Finished Report', 'Visualize'].forEach(function (type) {
        button(type).option('onClick', function () { window.location.href = '/Visualize/Report?' + ids(selected()) + '&type=' + encodeURIComponent(type); });
    });
    button('Download').option('onClick', function () { window.location.href = '/Reports/DownloadReport?' + ids(selected()); });
    button('Preview').option('onClick', function () { window.location.href = '/Reports/PreviewReport?' + ids(selected()); });
    button('ReExecute').option('onClick', function () { window.location.href = '/Reports/ReportReExecute?' + ids(selected()); });
    button('Parameters').option('onClick', function () {
        var row = selected();
        $.post('/Reports/ShowParameters', { __RequestVerificationToken: token(), storageId: row.Id, roleId: row.RoleId || '' }, function (html) {
            var popup = $('#parametersValuesPopup').dxPopup('instance');
            popup.show();
            $(popup.content()).html(html);
        });
    });
    button('Delete Selected').option('onClick', function () {
        DevExpress.ui.dialog.confirm('Delete the selected result?', 'Completed Reports').done(function (yes) {
            if (yes) $.post('/Reports/DeleteCompleted', { __RequestVerificationToken: token(), keys: selected().Id }, function () { grid.refresh(); });
        });
    });

    var seconds = 20;
    $('#refreshUserDx').dxButton('instance').option('onClick', function () { seconds = 20; grid.refresh(); });
    setInterval(function () {
        if (--seconds <= 0) { seconds = 20; grid.refresh(); }
        $('#refreshTimeDx').text(seconds);
    }, 1000);
});
