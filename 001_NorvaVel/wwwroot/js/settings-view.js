// Page scripts of the administration pages: Settings (Registration, Email, Branding, Configuration,
// Tenants, API Keys), Management (Queue, Maintenance), the dashboard page and dynamic reports.
// The grids' own requests carry the antiforgery token through AddToken (layout); the posts below
// send it as the RequestVerificationToken header, read from the page's token field.
var View = window.View || {};
window.View = View;

View.Post = function (url, data) {
	return $.ajax({
		url: url,
		type: 'POST',
		data: data || {},
		headers: { RequestVerificationToken: $('input[name="__RequestVerificationToken"]').first().val() }
	});
};

View.Alert = function (text, title) {
	DevExpress.ui.dialog.alert($('<div>').text(text).html(), title || 'WebReports');
};

View.Failed = function (xhr) {
	View.Alert(xhr.responseText || xhr.statusText, 'Error');
};

View.Refresh = function (gridId) {
	$('#' + gridId).dxDataGrid('instance').refresh();
};

// Email profile: the test mail goes with the profile on the page to the signed-in admin.
View.TestEmailProfile = function () {
	View.Post('/Settings/TestEmailProfile', $('#emailProfileForm').serialize())
		.done(function () { View.Alert('The test email was accepted for delivery to your address.', 'Email'); })
		.fail(View.Failed);
};

View.ResetBranding = function () {
	View.Post('/Settings/ResetDefaultBrandingConfiguration').done(function () { location.reload(); }).fail(View.Failed);
};

View.ResetConfiguration = function () {
	View.Post('/Settings/ResetDefaultReportConfiguration').done(function () { location.reload(); }).fail(View.Failed);
};

// Tenants: the grid's selection picks the tenant the buttons act on; the form opens below it.
View.SelectedTenant = null;

View.TenantsGridOnSelectionChanged = function (e) {
	View.SelectedTenant = e.selectedRowsData.length ? e.selectedRowsData[0] : null;
};

View.AddTenant = function () {
	View.Post('/Settings/AddNewTenant').done(function (html) { $('#tenantForm').html(html); }).fail(View.Failed);
};

View.EditTenant = function () {
	if (!View.SelectedTenant) return View.Alert('Select a tenant first.');
	View.Post('/Settings/EditTenant', { id: View.SelectedTenant.Id }).done(function (html) { $('#tenantForm').html(html); }).fail(View.Failed);
};

View.DeleteTenant = function () {
	if (!View.SelectedTenant) return View.Alert('Select a tenant first.');
	DevExpress.ui.dialog.confirm('Delete the selected tenant?', 'Tenants').done(function (yes) {
		if (!yes) return;
		View.Post('/Settings/DeleteTenantRegistration', { id: View.SelectedTenant.Id })
			.done(function () { View.SelectedTenant = null; View.Refresh('tenantsGridDx'); })
			.fail(View.Failed);
	});
};

View.SubmitTenant = function () {
	View.Post('/Settings/UpdateTenantRegistration', $('#tenantRegistrationForm').serialize())
		.done(function () { $('#tenantForm').empty(); View.Refresh('tenantsGridDx'); })
		.fail(View.Failed);
};

// API keys: several keys may be selected; Edit takes the first.
View.SelectedAPIKeys = [];

View.APIGridOnSelectionChanged = function (e) {
	View.SelectedAPIKeys = e.selectedRowsData;
};

View.AddAPIKey = function () {
	View.Post('/Settings/AddAPIKey').done(function (html) { $('#apiKeyForm').html(html); }).fail(View.Failed);
};

View.EditAPIKey = function () {
	if (!View.SelectedAPIKeys.length) return View.Alert('Select an API key first.');
	View.Post('/Settings/EditAPIKey', { id: View.SelectedAPIKeys[0].Id }).done(function (html) { $('#apiKeyForm').html(html); }).fail(View.Failed);
};

View.DeleteAPIKeys = function () {
	if (!View.SelectedAPIKeys.length) return View.Alert('Select an API key first.');
	DevExpress.ui.dialog.confirm('Delete the selected API keys?', 'API Keys').done(function (yes) {
		if (!yes) return;
		var store = $('#apiGridDx').dxDataGrid('instance').getDataSource().store();
		$.each(View.SelectedAPIKeys, function (i, key) { store.remove(key.Id); });
		View.SelectedAPIKeys = [];
	});
};

// The permission boxes add up to the key's permission mask.
View.SubmitAPIKey = function () {
	var form = $('#apiKeyEditForm');
	var mask = 0;
	form.find('.api-key-permission:checked').each(function () { mask |= parseInt(this.value, 10); });
	form.find('input[name="PermissionMask"]').val(mask);
	View.Post(form.data('action'), form.serialize())
		.done(function () { $('#apiKeyForm').empty(); View.Refresh('apiGridDx'); })
		.fail(View.Failed);
};

// Queue dashboard: the snapshot and the activities grid are read again every polling interval.
View.QueueDashboard = function (seconds) {
	var load = function () {
		$.getJSON('/Management/GetQueueSnapshot').done(function (snapshot) {
			var rows = $.map(snapshot.Queues || [], function (q) {
				return $('<tr>').append($.map([q.QueueType, q.Waiting, q.Active, q.MaximumParallelWorkers, q.Capacity, q.Completed, q.Failed],
					function (value) { return $('<td>').text(value); }));
			});
			$('#queueSummary tbody').empty().append(rows);
			var process = snapshot.Process || {};
			$('#queueGeneratedAt').text(new Date(snapshot.GeneratedAtUtc).toLocaleString());
			$('#queueHost').text(process.HostName || '');
			$('#queueMemory').text(process.WorkingSetBytes ? Math.round(process.WorkingSetBytes / 1048576) + ' MB' : '');
			$('#queueCpu').text(process.CpuPercent != null ? process.CpuPercent.toFixed(1) + ' %' : (process.CpuStatus || ''));
		});
		View.Refresh('queueActivitiesDx');
	};
	load();
	setInterval(load, Math.max(5, seconds) * 1000);
};

// Import from another WebReports database: a background job whose status is polled until it ends.
View.StartWebReportsImport = function () {
	View.Post('/Management/StartWebReportsImport', $('#webReportsImportForm').serialize())
		.done(function (status) { View.ShowImportStatus(status); View.PollImport(status.JobId); })
		.fail(View.Failed);
};

View.PollImport = function (jobId) {
	$.getJSON('/Management/GetWebReportsImportStatus', { jobId: jobId }).done(function (status) {
		View.ShowImportStatus(status);
		if (status && status.IsRunning) setTimeout(function () { View.PollImport(jobId); }, 2000);
	});
};

View.ShowImportStatus = function (status) {
	if (!status) return;
	$('#webReportsImportStatus').text(status.PercentComplete + '% ' + status.CurrentStep + ': ' + status.Message);
	$('#webReportsImportDetails').empty().append($.map(status.Details || [], function (d) { return $('<li>').text(d); }));
};

// Dashboard page: one grid per data source of the dashboard, from the dashboard route.
View.LoadDashboard = function (dashboardId) {
	var host = $('#dashboardDx');
	$.getJSON(host.data('endpoint') + '/Data', { dashboardId: dashboardId }).done(function (data) {
		host.empty();
		$.each(data, function (name, rows) {
			$('<div class="h3">').text(name).appendTo(host);
			$('<div>').appendTo(host).dxDataGrid({ dataSource: rows || [], columnAutoWidth: true, showBorders: true });
		});
	}).fail(View.Failed);
};

// Dynamic reports: question and selected items give the SQL; Run shows its data.
View.DynamicSelected = [];

View.DynamicTreeSelectionChanged = function (e) {
	View.DynamicSelected = e.selectedRowKeys;
};

View.SubmitQuestion = function () {
	View.Post('/DynamicReports/SubmitQuestion', {
		question: $('#dynamicQuestionDx').dxTextArea('instance').option('value'),
		selectedIds: View.DynamicSelected.join(',')
	}).done(function (sql) { $('#dynamicSqlDx').dxTextArea('instance').option('value', sql); }).fail(View.Failed);
};

View.DynamicQuery = function () {
	return $('#dynamicSqlDx').dxTextArea('instance').option('value');
};

View.RunDynamicQuery = function () {
	View.Post('/DynamicReports/GetDataResult').done(function (html) { $('#dynamicData').html(html); }).fail(View.Failed);
};
