// Reports pages. Reports/Index: the catalogue grid or cards with search, filters (category, report
// type, connection), favourites kept in the browser, and the run menu of the selected report.
// View.Parameters: the parameter wizard the popup holds (pages, required values, dependent and
// dynamic lists) and the run it ends in (Execute, Download, Queue, or a schedule's parameters).
// Reports/Scheduler: View.SchedulerZoomIn/Out and the report fields of a new schedule.
window.View = window.View || {};
(function () {
    var token = function () { return $('input[name="__RequestVerificationToken"]').first().val(); };
    var wizard = {};
    var editorNames = ['dxSelectBox', 'dxTextBox', 'dxDateBox', 'dxTagBox'];

    function editor(id) {
        var element = document.getElementById(id), found = null;
        editorNames.some(function (name) { found = element && DevExpress.ui[name].getInstance(element); return !!found; });
        return found;
    }

    function fail(xhr) {
        var body = xhr.responseJSON;
        DevExpress.ui.notify((body && body.errorMessage) || xhr.responseText || 'The request failed.', 'error', 6000);
    }

    // The report fields and parameter values the Parameters controller binds.
    function runForm(extra) {
        var form = { __RequestVerificationToken: token() };
        $.each(wizard.report, function (key, value) { if (value !== null && typeof value !== 'object') form['reportQuery.' + key] = value; });
        form['reportQuery.Type'] = wizard.type;
        View.Parameters.GetWizardParameters().forEach(function (p, i) {
            form['viewParameters[' + i + '].ClientId'] = p.ClientId;
            form['viewParameters[' + i + '].Value'] = p.Value;
            form['viewParameters[' + i + '].Order'] = p.Order;
        });
        return $.extend(form, extra);
    }

    // The wizard's popup; the scheduler's page has none of its own, so one is made there.
    function wizardPopup() {
        if (!$('#reportsParamtersPopup').length) $('<div id="reportsParamtersPopup">').appendTo('body').dxPopup({ title: 'Parameters', width: 1000, height: 'auto', showCloseButton: true });
        return $('#reportsParamtersPopup').dxPopup('instance');
    }

    function run() {
        var popup = wizardPopup();
        if (wizard.action === 'Schedule') {
            popup.hide();
            wizard.done(View.Parameters.GetWizardParameters());
            return;
        }
        var url = { Execute: '/Parameters/Execute', Download: '/Parameters/Download', Queue: '/Parameters/Submit' }[wizard.action];
        var extra = wizard.action === 'Download' ? { downloadType: $('#downloadTypeDx').dxSelectBox('instance').option('value') } : {};
        $.post(url, runForm(extra)).done(function (result) {
            popup.hide();
            if (wizard.action === 'Execute') {
                window.location.href = result;
            } else {
                DevExpress.ui.notify('The report is running in the background; you will be told when it has finished.', 'info', 6000);
            }
        }).fail(fail);
    }

    function pages() {
        return $('#paramsPopupContent > [id^="page"]').map(function () { return this.id; }).get();
    }

    function valid(page) {
        var group = page.replace('page', '');
        return !DevExpress.validationEngine.getGroupConfig(group) || DevExpress.validationEngine.validateGroup(group).isValid;
    }

    function showPage(index) {
        var all = pages();
        wizard.page = index;
        all.forEach(function (id, i) { $('#' + id).toggle(i === index); });
        $('#backPageDx').dxButton('instance').option('disabled', index <= 0);
        $('#nextPageDx').dxButton('instance').option('disabled', index >= all.length - 1);
        $('#submitParamsDx').dxButton('instance').option('disabled', all.length > 0 && index < all.length - 1);
    }

    function wire() {
        $('#backPageDx').dxButton('instance').option('onClick', function () { showPage(wizard.page - 1); });
        $('#nextPageDx').dxButton('instance').option('onClick', function () {
            if (valid(pages()[wizard.page])) showPage(wizard.page + 1);
        });
        $('#submitParamsDx').dxButton('instance').option('onClick', function () {
            if (pages().length === 0 || valid(pages()[wizard.page])) run();
        });
        // Every editor but the combobox (which calls it itself) tells its dependants of a change.
        $('input[name="parameterClientId"]').each(function () {
            var id = this.value, e = editor(id);
            if (e && !(e instanceof DevExpress.ui.dxSelectBox)) e.on('valueChanged', function (args) { View.Parameters.CallVariableFilter(args, id, false); });
        });
        if (pages().length) showPage(0);
    }

    View.Parameters = {
        GetCurrentReportName: function () { return wizard.report && wizard.report.Name; },
        GetCurrentConnectionProfile: function () { return wizard.report && wizard.report.ConnectionId; },

        // The wizard's values as ParameterViewModel items; several values are joined by "|,|".
        GetWizardParameters: function () {
            return $('input[name="parameterClientId"]').map(function () {
                var e = editor(this.value), value = e ? e.option('value') : null;
                if ($.isArray(value)) value = value.join('|,|');
                return { ClientId: this.value, Value: value === null || value === undefined ? null : String(value), Order: parseInt($('[name="' + this.value + '_Order"]').val(), 10) || 0 };
            }).get();
        },

        // Load parameters of a dynamic list: the Parameters controller runs its query with the
        // values chosen so far.
        DynamicLoadParams: function (name) {
            return {
                __RequestVerificationToken: token,
                viewParameters: function () { return JSON.stringify(View.Parameters.GetWizardParameters()); },
                currentParamName: function () { return name; },
                reportName: View.Parameters.GetCurrentReportName,
                connectionId: View.Parameters.GetCurrentConnectionProfile
            };
        },

        // A changed value shows or hides the parameters that depend on it (variable filters
        // through VariableFilterCheck, other parameters through ByParameterCheck).
        CallVariableFilter: function (e, clientId, variableFilter) {
            var value = e.value === undefined ? e.component.option('value') : e.value;
            if (!wizard.report || value === null || value === undefined || value === '') return;
            var data = { __RequestVerificationToken: token(), 'parameterValue.ClientId': clientId, 'parameterValue.Value': $.isArray(value) ? value.join('|,|') : value, reportName: wizard.report.Name, conID: wizard.report.ConnectionId };
            $.post(variableFilter ? '/Parameters/VariableFilterCheck' : '/Parameters/ByParameterCheck', data).done(function (dependants) {
                $.each($.isArray(dependants) ? dependants : [], function (i, p) {
                    $('#' + p.ClientId + '_Container').toggle(p.EnabledByParameter);
                    var dependant = editor(p.ClientId);
                    if (dependant) dependant.option('disabled', !p.EnabledByParameter);
                });
            });
        },

        // Opens the wizard for a report (a catalogue row or schedule assignment) and an action.
        Open: function (report, action, type, done) {
            wizard = { report: report, action: action, type: type, done: done };
            var data = { __RequestVerificationToken: token(), reportName: report.Name, conID: report.ConnectionId };
            $.post('/Parameters/HasParameters', data).done(function (has) {
                if (!has && action !== 'Download') { run(); return; }
                $.post(action === 'Download' ? '/Parameters/GetParametersForDownloads' : '/Parameters/GetParameters', data).done(function (html) {
                    var popup = wizardPopup();
                    popup.show();
                    $(popup.content()).html(html);
                    wire();
                }).fail(fail);
            }).fail(fail);
        }
    };

    // ---- Reports/Index ----
    var commands = { detail: 'Detail Grid', summary: 'Summary Grid', finished: 'Finished Report', visualize: 'Visualize', download: 'Download', queue: 'Queue' };
    var catalogue = { items: [], favorites: [], scope: 'all', checked: { Category: [], Types: [], ConnectionName: [] }, selected: null };

    function key(item) { return [item.ViewId, item.ConnectionId, item.RoleId || ''].join('|'); }

    function saveFavorites() {
        localStorage.setItem($('.wr-report-browser').data('favorites-storage-key'), JSON.stringify(catalogue.favorites));
    }

    function shown(item) {
        var text = ($('#wrReportSearch').val() || '').toLowerCase();
        var matches = function (field) {
            var chosen = catalogue.checked[field], values = [].concat(item[field] || []);
            return !chosen.length || values.some(function (v) { return chosen.indexOf(v) >= 0; });
        };
        return (catalogue.scope === 'all' || catalogue.favorites.indexOf(key(item)) >= 0)
            && matches('Category') && matches('Types') && matches('ConnectionName')
            && (!text || [item.Name, item.Description, item.Category, item.ConnectionName].join(' ').toLowerCase().indexOf(text) >= 0);
    }

    function select(item) {
        catalogue.selected = item;
        $('#wrSelectedReportName').text(item ? item.Name : 'Choose a report');
        $('#wrSelectedReportDescription').text(item && item.Description || '').prop('hidden', !(item && item.Description));
        $('#wrSelectedRunButton').prop('disabled', !item);
        var types = item ? item.Types || [] : [];
        var available = {
            detail: types.indexOf('Detail Grid') >= 0, summary: types.indexOf('Summary Grid') >= 0, finished: types.indexOf('Finished Report') >= 0,
            visualize: types.indexOf('Visualize') >= 0, download: types.indexOf('Finished Report') >= 0, queue: catalogue.canQueue && types.length > 0
        };
        $('#wrSelectedRunMenu [data-report-command]').each(function () { $(this).prop('hidden', !available[$(this).data('report-command')]); });
        $('#wrSelectedRunMenu .wr-run-menu-empty').prop('hidden', Object.keys(available).some(function (c) { return available[c]; }));
    }

    function render() {
        var grid = $('#reportsGridDx').dxDataGrid('instance'), items = catalogue.items.filter(shown);
        var favorites = catalogue.favorites;
        $('#wrAllReportsCount').text(catalogue.items.length);
        $('#wrFavoriteReportsCount').text(catalogue.items.filter(function (i) { return favorites.indexOf(key(i)) >= 0; }).length);
        grid.filter(items.length === catalogue.items.length ? null
            : items.length ? items.map(function (i) { return [['ViewId', '=', i.ViewId], 'and', ['ConnectionId', '=', i.ConnectionId], 'and', ['RoleId', '=', i.RoleId]]; })
                .reduce(function (all, f) { return all.length ? [all, 'or', f] : f; }, [])
            : ['ViewId', '=', '\u0000']);
        var cards = $('#wrReportCards').empty();
        items.forEach(function (item) {
            $('<button type="button" class="wr-report-card" role="listitem">')
                .append($('<strong>').text(item.Name), $('<span>').text(item.Description || ''), $('<small>').text(item.ConnectionName + ' · ' + (item.Type || '')))
                .on('click', function () { select(item); })
                .appendTo(cards);
        });
        $('#wrReportCardsEmpty').prop('hidden', items.length > 0);
        $('#wrCardPager').prop('hidden', true);
    }

    function filterOptions() {
        [['Category', '#wrCategoryFilters'], ['Types', '#wrReportTypeFilters'], ['ConnectionName', '#wrConnectionFilters']].forEach(function (f) {
            var values = [];
            catalogue.items.forEach(function (i) { [].concat(i[f[0]] || []).forEach(function (v) { if (v && values.indexOf(v) < 0) values.push(v); }); });
            var box = $(f[1]).empty();
            values.sort().forEach(function (v) {
                $('<label class="wr-filter-option">').append(
                    $('<input type="checkbox">').prop('checked', catalogue.checked[f[0]].indexOf(v) >= 0).on('change', function () {
                        var list = catalogue.checked[f[0]];
                        this.checked ? list.push(v) : list.splice(list.indexOf(v), 1);
                        render();
                    }),
                    $('<span>').text(v)).appendTo(box);
            });
        });
    }

    function loadCatalogue() {
        $('#reportsGridDx').dxDataGrid('instance').option('dataSource').load().done(function (result) {
            catalogue.items = result.data || result;
            filterOptions();
            render();
        });
    }

    function launch(command) {
        var item = catalogue.selected, type = commands[command];
        var action = command === 'download' ? 'Download' : command === 'queue' ? 'Queue' : 'Execute';
        $('#wrSelectedRunMenu').prop('hidden', true);
        $.post('/Parameters/CheckLaunchPermission', {
            __RequestVerificationToken: token(), 'reportQuery.Name': item.Name, 'reportQuery.ViewId': item.ViewId, 'reportQuery.ConnectionId': item.ConnectionId,
            'reportQuery.RoleId': item.RoleId, 'reportQuery.Type': action === 'Execute' ? type : item.Types[0], launchAction: action
        }).done(function () {
            View.Parameters.Open(item, action, action === 'Execute' ? type : item.Types[0]);
        }).fail(fail);
    }

    $(function () {
        if (!$('#reportsGridDx').length) return;
        var grid = $('#reportsGridDx').dxDataGrid('instance');
        // The page writes the Queue button only for users who may queue, into a toolbar menu drawn when opened.
        catalogue.canQueue = $('.wr-action-command-source .dx-toolbar').dxToolbar('instance').option('items')
            .some(function (item) { return /queueCmdDx/.test(String(item.template)); });
        catalogue.favorites = JSON.parse(localStorage.getItem($('.wr-report-browser').data('favorites-storage-key')) || '[]');
        grid.columnOption('Favorite', 'cellTemplate', function (cell, info) {
            var on = catalogue.favorites.indexOf(key(info.data)) >= 0;
            $('<button type="button" class="wr-favorite">').attr('aria-pressed', on).attr('title', on ? 'Remove from favorites' : 'Add to favorites')
                .append($('<i>').addClass(on ? 'dx-icon-favorites' : 'dx-icon-star'))
                .on('click', function (e) {
                    e.stopPropagation();
                    var k = key(info.data), i = catalogue.favorites.indexOf(k);
                    i >= 0 ? catalogue.favorites.splice(i, 1) : catalogue.favorites.push(k);
                    saveFavorites();
                    grid.repaint();
                    render();
                }).appendTo(cell);
        });
        grid.on('focusedRowChanged', function (e) { select(e.row && e.row.data); });
        loadCatalogue();

        $('#wrReportSearch').on('input', render);
        $('#wrReportSearchClear').on('click', function () { $('#wrReportSearch').val(''); render(); });
        $('#wrClearReportFilters').on('click', function () {
            $('#wrReportSearch').val('');
            catalogue.checked = { Category: [], Types: [], ConnectionName: [] };
            filterOptions();
            render();
        });
        $('#wrAllReportsScope, #wrFavoriteReportsScope').on('click', function () {
            catalogue.scope = this.id === 'wrFavoriteReportsScope' ? 'favorites' : 'all';
            $('#wrAllReportsScope').attr('aria-pressed', catalogue.scope === 'all');
            $('#wrFavoriteReportsScope').attr('aria-pressed', catalogue.scope === 'favorites');
            render();
        });
        $('.wr-view-switch [data-view]').on('click', function () {
            var cards = $(this).data('view') === 'cards';
            $('#wrReportCardsPane').prop('hidden', !cards);
            $('#wrReportGridPane').prop('hidden', cards);
            $('#wrCardsViewButton').attr('aria-pressed', cards);
            $('#wrGridViewButton').attr('aria-pressed', !cards);
        });
        $('.wr-filter-toggle').on('click', function () {
            var open = $(this).attr('aria-expanded') !== 'true';
            $(this).attr('aria-expanded', open);
            $('#' + $(this).attr('aria-controls')).prop('hidden', !open);
        });
        $('#wrIncludeRolesToggle').on('change', function () {
            // The grid's load reads the Roles switch, which its toolbar draws only in an opened menu.
            if (!$('#rolesOnDx').length) $('<div id="rolesOnDx" hidden>').appendTo('.wr-action-command-source').dxSwitch();
            $('#rolesOnDx').dxSwitch('instance').option('value', this.checked);
            grid.refresh();
            loadCatalogue();
        });
        $('#wrSelectedRunButton').on('click', function () {
            var menu = $('#wrSelectedRunMenu');
            menu.prop('hidden', !menu.prop('hidden'));
            $(this).attr('aria-expanded', !menu.prop('hidden'));
        });
        $('#wrSelectedRunMenu [data-report-command]').on('click', function () { launch($(this).data('report-command')); });
    });

    // ---- Reports/Scheduler ----
    function scheduler() { return $('#schedulerDx').dxScheduler('instance'); }
    var zoom = [120, 60, 30, 15];

    View.SchedulerZoomIn = function () {
        var s = scheduler(), i = zoom.indexOf(s.option('cellDuration'));
        s.option('cellDuration', zoom[Math.min(i + 1, zoom.length - 1)]);
    };
    View.SchedulerZoomOut = function () {
        var s = scheduler(), i = zoom.indexOf(s.option('cellDuration'));
        s.option('cellDuration', zoom[Math.max(i - 1, 0)]);
    };

    // A new schedule names a report assignment, its action, the file type of a download and
    // e-mail addresses; its parameters come from the wizard, kept as ParametersJSON.
    $(function () {
        if (!$('#schedulerDx').length) return;
        var reports = [];
        $.getJSON('/Reports/GetReportsForSchedule', function (items) { reports = items; });
        scheduler().option({
            cellDuration: 60,
            // The stored schedules carry the ReportSchedule fields by their own names.
            textExpr: 'Text', descriptionExpr: 'Description', startDateExpr: 'StartDate', endDateExpr: 'EndDate', allDayExpr: 'AllDay',
            recurrenceRuleExpr: 'RecurrenceRule', recurrenceExceptionExpr: 'RecurrenceException',
            onAppointmentFormOpening: function (e) {
                var form = e.form;
                // The form is kept between openings: its report fields are added once.
                if (form.option('items').some(function (item) { return item.dataField === 'AssignmentId'; })) return;
                var assignment = function () { return reports.filter(function (r) { return String(r.Id) === String(form.option('formData').AssignmentId); })[0]; };
                form.option('items', form.option('items').concat([
                    { dataField: 'AssignmentId', label: { text: 'Report' }, isRequired: true, editorType: 'dxSelectBox',
                      editorOptions: { items: reports, valueExpr: 'Id', displayExpr: function (r) { return r && r.Name + ' (' + r.ConnectionName + ', ' + r.Type + ')'; }, searchEnabled: true,
                          onValueChanged: function (args) {
                              $.getJSON('/Reports/GetReportActionType', { key: args.value }, function (types) {
                                  form.getEditor('ActionType').option('items', types.map(function (t) { return t.Value; }));
                              });
                          } } },
                    { dataField: 'ActionType', label: { text: 'Action' }, isRequired: true, editorType: 'dxSelectBox', editorOptions: { items: [] } },
                    { dataField: 'ExportFileType', label: { text: 'File type' }, editorType: 'dxSelectBox', editorOptions: { items: ['.PDF', '.XLSX', '.XLS', '.DOCX', '.PRNX', '.CSV(comma)', '.CSV(pipe)', '.CSV(tab)'] } },
                    { dataField: 'Emails', label: { text: 'E-mails' } },
                    { itemType: 'button', buttonOptions: { text: 'Parameters...', onClick: function () {
                        var report = assignment();
                        if (!report) return;
                        View.Parameters.Open(report, 'Schedule', report.Type, function (values) { form.updateData('ParametersJSON', JSON.stringify(values)); });
                    } } }
                ]));
            }
        });
    });
})();
