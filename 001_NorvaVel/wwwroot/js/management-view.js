// Page scripts of the management pages: users (Management/Index), roles, report assignments, report
// definitions, defined fields, and the connection profiles page (ConnectionProfiles/Index).
// The grids' own requests carry the antiforgery token through AddToken (layout); the posts below
// send it as the RequestVerificationToken header, read from the page's token field. Dialogs open in
// the userEditPopup of Partials/_Templates; a form the server refuses (422) comes back with its
// errors and replaces the dialog's content.
var View = window.View || {};
window.View = View;

(function () {
	function post(url, data) {
		return $.ajax({
			url: url,
			type: 'POST',
			data: data || {},
			headers: { RequestVerificationToken: $('input[name="__RequestVerificationToken"]').first().val() }
		});
	}

	function notify(text, type) {
		DevExpress.ui.notify(text, type || 'success', 4000);
	}

	function failed(xhr) {
		notify(xhr.responseText || xhr.statusText, 'error');
	}

	function confirm(text, title) {
		return DevExpress.ui.dialog.confirm($('<div>').text(text).html(), title || 'WebReports');
	}

	// The widget on an element (or the element of this id), whatever its kind; undefined when none.
	function widget(element) {
		var $element = typeof element === 'string' ? $('#' + element) : $(element);
		var names = $element.data('dxComponents') || [];
		return names.length ? $element.data(names[0]) : undefined;
	}

	function value(element) {
		var instance = widget(element);
		return instance ? instance.option('value') : undefined;
	}

	function enable(id, enabled) {
		var instance = widget(id);
		if (instance) instance.option('disabled', !enabled);
	}

	function grid(id) {
		return $('#' + id).dxDataGrid('instance');
	}

	// Runs the callback once the current work is done, such as a grid drawing the rows it loaded.
	function later(callback) {
		setTimeout(callback, 0);
	}

	function popup() {
		return $('#userEditPopup').dxPopup('instance');
	}

	function dialog(title, html) {
		var instance = popup();
		instance.option('title', title);
		return instance.show().then(function () {
			$(instance.content()).html(html);
		});
	}

	// A dialog's form: closes and reports on success; shows the returned form on 422.
	function submitted(request, message, refresh) {
		return request.done(function () {
			popup().hide();
			if (refresh) refresh();
			notify(message);
		}).fail(function (xhr) {
			if (xhr.status === 422) {
				$(popup().content()).html(xhr.responseText);
			} else {
				failed(xhr);
			}
		});
	}

	// The role pickers of the user dialogs show role names; the actions take role ids.
	var roles = null;

	function loadRoles() {
		return roles ? $.Deferred().resolve(roles).promise() : post('/Management/GetRoles').then(function (result) {
			return roles = result.data || result;
		});
	}

	function roleIds(names) {
		return (names || []).map(function (name) {
			var role = roles.filter(function (r) { return r.Value === name; })[0];
			return role ? role.Id : name;
		});
	}

	function roleNames(ids) {
		return (ids || []).map(function (id) {
			var role = roles.filter(function (r) { return r.Id === id; })[0];
			return role ? role.Value : id;
		});
	}

	// Users ------------------------------------------------------------------------------------

	// The user in the edit dialog, and the stored values of their defined fields.
	var editedUser = null, editedFields = [];

	// The user a button acts on: the row of a row button, else the grid's focused row.
	function focusedUser(e) {
		if (e && e.row) return e.row.data;
		var users = grid('userGridDx');
		var key = users.option('focusedRowKey');
		var row = key == null ? null : users.getVisibleRows()[users.getRowIndexByKey(key)];
		if (!row) notify('Select a user first.', 'warning');
		return row ? row.data : null;
	}

	View.RefreshUsers = function () {
		grid('userGridDx').refresh();
	};

	View.AddUser = function () {
		grid('userGridDx').addRow();
	};

	View.RenderUserPresenceCell = function (container, options) {
		var user = options.data;
		var cell = $('<span>').text(options.value);
		if (user.PresenceEnabled) {
			$('<span>')
				.css({ display: 'inline-block', width: '8px', height: '8px', borderRadius: '50%', marginRight: '6px', background: user.IsOnline ? '#2eb82e' : '#bbb' })
				.attr('title', user.PresenceStatus + (user.LastActivityUtc ? ', last activity ' + new Date(user.LastActivityUtc).toLocaleString() : ''))
				.prependTo(cell);
		}
		if (!user.IsEmailActivated) {
			cell.append($('<small class="text-muted">').text(' (not activated)'));
		}
		$(container).append(cell);
	};

	// A user's presence changed (the layout's hub connection): their row shows it without a reload.
	$(document).on('presenceChanged', function (e, presence) {
		var users = widget('userGridDx'), row = users && users.getVisibleRows()[users.getRowIndexByKey(presence.UserId)];
		if (!row) return;
		$.extend(row.data, { IsOnline: presence.IsOnline, LastActivityUtc: presence.LastActivityUtc, PresenceStatus: presence.IsOnline ? 'Online' : 'Offline' });
		users.repaintRows([row.rowIndex]);
	});

	// The create form's defined fields: the selected fields with the values typed beside them.
	View.GetNewUserDefinedFields = function () {
		var fields = widget('userDefinedFieldsGridDx1a');
		return fields ? fields.getSelectedRowKeys().map(function (id) {
			return { IdExp: id, Value: value('dfAddValueDx' + id) || '' };
		}) : [];
	};

	View.GetNewUserPublisherRoleConnectionProfiles = function (gridId) {
		var profiles = widget(gridId), picker = widget('publisherConnProfilesDx1a');
		return profiles && picker && !picker.option('disabled') ? profiles.getSelectedRowKeys() : [];
	};

	// Publisher connection profiles are offered only while the Publisher role is chosen.
	View.EnableConnectionProfilesInRole = function (list, dropDownId) {
		var publisher = list.option('selectedItems').some(function (role) { return role.Value === 'Publisher'; });
		var picker = widget(dropDownId);
		if (!picker) return;
		picker.option('disabled', !publisher);
		if (!publisher) picker.option('value', null);
	};

	function showUserUpdate(html) {
		$(popup().content()).html(html);
		later(function () {
			var picker = widget('userChangeRolesDx');
			if (picker) picker.option('value', roleNames(picker.option('value')));
		});
	}

	View.UserUpdate = function (e) {
		var user = focusedUser(e);
		if (!user) return;
		editedUser = user;
		loadRoles().then(function () {
			return post('/Management/GetDefinedFields', { userId: user.CurrentId });
		}).then(function (result) {
			editedFields = result.data;
			return post('/Management/UserUpdate', { userId: user.CurrentId });
		}).done(function (html) {
			dialog('Edit user ' + user.Name, '').then(function () { showUserUpdate(html); });
		}).fail(failed);
	};

	View.UserUpdateSubmit = function () {
		var selected = value('userDefinedFieldsDx') || [];
		// A field whose value box was never shown keeps its stored value.
		function fieldValue(id) {
			if (widget('dfValueDx' + id)) return value('dfValueDx' + id) || '';
			var field = editedFields.filter(function (f) { return f.Id === id; })[0];
			return field && field.UserDefinedFields && field.UserDefinedFields.length ? field.UserDefinedFields[0].Value : '';
		}
		post('/Management/UserUpdateSubmit', {
			UserId: $('#UserId').val(),
			Email: value('userChangeEmailDx'),
			Roles: roleIds(value('userChangeRolesDx')),
			SelectedDefineFieldsIds: selected,
			NewDefineFieldsIds: selected.map(function (id) { return { IdExp: id, Value: fieldValue(id) }; }),
			SelectedConnectionProfiles: editedUser ? editedUser.SelectedConnectionProfiles : []
		}).done(function () {
			popup().hide();
			View.RefreshUsers();
			notify('User updated');
		}).fail(function (xhr) {
			if (xhr.status === 422) showUserUpdate(xhr.responseText); else failed(xhr);
		});
	};

	View.UserPasswordChange = function (e) {
		var user = focusedUser(e);
		if (!user) return;
		post('/Management/UserPasswordChange', { userId: user.CurrentId }).done(function (html) {
			dialog('Password of ' + user.Name, html);
		}).fail(failed);
	};

	View.UserPasswordChangeSubmit = function () {
		submitted(post('/Management/UserPasswordChangeSubmit', {
			UserId: $('#UserId').val(),
			Password: value('userPasswordDx'),
			RePassword: value('userRePasswordDx'),
			ForcePasswordChange: !!value('forcePasswordChangeDx')
		}), 'Password changed');
	};

	View.UserUnlock = function () {
		post('/Management/UserUnlock', { userId: $('#UserId').val() }).done(function () {
			popup().hide();
			notify('User unlocked');
		}).fail(failed);
	};

	View.ResetMFA = function () {
		var user = focusedUser();
		if (!user) return;
		confirm('Reset the two-factor authentication of ' + user.Name + '?').done(function (yes) {
			if (yes) post('/Management/ResetMFA', { userId: user.CurrentId }).done(function () { notify('Two-factor authentication reset'); }).fail(failed);
		});
	};

	View.CheckUserReportScheduler = function (e) {
		var user = focusedUser(e);
		if (!user) return;
		post('/Management/CheckUserReportScheduler', { userId: user.CurrentId }).done(function (html) {
			dialog('Delete user', html);
		}).fail(failed);
	};

	View.DeleteUser = function () {
		submitted(post('/Management/DeleteUserAndReassignReportScheduler', {
			userId: $('#DeleteUserId').val(),
			reassign: $('#DeleteUserReassign').val(),
			newUserId: value('NewUserId')
		}), 'User deleted', View.RefreshUsers);
	};

	View.InviteUsers = function () {
		loadRoles().then(function () {
			return post('/Management/InviteUsers');
		}).done(function (html) {
			dialog('Invite users', html);
		}).fail(failed);
	};

	View.InviteUsersSubmit = function () {
		submitted(post('/Management/InviteUsersSubmit', {
			emails: value('emailsDx'),
			roles: roleIds(value('usersInviteRolesDx'))
		}), 'Invitations sent', View.RefreshUsers);
	};

	View.AddDomainUsers = function () {
		loadRoles().then(function () {
			return post('/Management/AddDomainUsers');
		}).done(function (html) {
			dialog('Add domain users', html);
		}).fail(failed);
	};

	View.AssignDomainUsers = function () {
		post('/Management/AssignDomainUsers', {
			selectedUsersIds: grid('domainUsersGridDx').getSelectedRowKeys(),
			roles: roleIds(value('usersADRolesDx'))
		}).done(function () {
			popup().hide();
			View.RefreshUsers();
			notify('Domain users added');
		}).fail(failed);
	};

	View.SyncUsers = function () {
		post('/Management/SyncUsers').done(function () {
			View.RefreshUsers();
			notify('Users synced with Okta');
		}).fail(failed);
	};

	$(function () {
		var search = $('#wrUserSearch'), clear = $('#wrUserSearchClear');
		search.on('input', function () {
			clear.prop('hidden', !this.value);
			grid('userGridDx').searchByText(this.value);
		});
		clear.on('click', function () {
			search.val('').trigger('input');
		});
	});

	// Roles ------------------------------------------------------------------------------------

	// A new role is entered in the grid's popup form.
	$(document).on('click', '#addRoleDx', function () {
		var rolesGrid = grid('roleGridDx');
		rolesGrid.option('editing.mode', 'popup');
		rolesGrid.addRow();
	});

	$(document).on('click', '#refreshRoleDx', function () {
		grid('roleGridDx').refresh();
	});

	View.AddUsersToRole = function (e) {
		post('/Management/AddUsersToRole', { roleId: e.row.data.Id, roleName: e.row.data.Value }).done(function (html) {
			dialog('Users in role ' + e.row.data.Value, html);
		}).fail(failed);
	};

	// The role's members start selected.
	View.RoleUsersGridLoaded = function (result) {
		var users = Array.isArray(result) ? result : (result && result.data) || [];
		later(function () {
			var members = widget('roleUsersGridDx');
			if (members) members.selectRows(users.filter(function (u) { return u.IsInRole; }).map(function (u) { return u.CurrentId; }), false);
		});
	};

	View.AssignUsersToRole = function () {
		submitted(post('/Management/AssignUsersToRole', {
			roleId: $('#RoleId').val(),
			selectedUsersIds: grid('roleUsersGridDx').getSelectedRowKeys().join(',')
		}), 'Role members saved', function () { grid('roleGridDx').refresh(); });
	};

	// Report assignments ---------------------------------------------------------------------

	$(document).on('click', '#addAssignmentDx', function () {
		post('/Management/ReportAssignment').done(function (html) {
			dialog('Add report assignment', html);
		}).fail(failed);
	});

	$(document).on('click', '#refreshAssignmentDx', function () {
		grid('assignmentGridDx').refresh();
	});

	$(document).on('click', '#reportsManagementDx', function () {
		post('/Management/ReportsManagement').done(function (html) {
			dialog('Reports Management', html);
		}).fail(failed);
	});

	$(document).on('click', '#deleteAssignmentDx', function () {
		var assignments = grid('assignmentGridDx');
		var keys = assignments.getSelectedRowKeys().join(',');
		if (!keys) return notify('Select assignments first.', 'warning');
		post('/Management/CheckReportsAssignments', { keys: keys }).done(function (check) {
			var text = 'Delete the selected assignments?'
				+ (check.hasDataStorage ? ' Completed reports were run through them.' : '')
				+ (check.hasSchedules ? ' Their schedules are deleted too.' : '');
			confirm(text).done(function (yes) {
				if (yes) post('/Management/DeleteReports', { keys: keys, deleteSchedules: check.hasSchedules }).done(function () {
					assignments.refresh();
					notify('Assignments deleted');
				}).fail(failed);
			});
		}).fail(failed);
	});

	View.ReportAssignmentSubmit = function () {
		submitted(post('/Management/ReportAssignmentSubmit', {
			Name: value('assignmentReportNameDx'),
			Connections: value('assignmentConDx'),
			Roles: value('assignmentRolesDx'),
			Types: value('assignmentTypeDx'),
			Expiration: value('expirationDaysDx')
		}), 'Assignment added', function () { grid('assignmentGridDx').refresh(); });
	};

	// Report definitions ---------------------------------------------------------------------

	var report = null;

	View.ReportsManagementOnSelectionChanged = function (e) {
		report = e.selectedRowsData[0] || null;
		enable('editRowManagmentDx', !!report);
		enable('deleteRowManagmentDx', !!report);
	};

	View.ReportsManagementEdit = function () {
		var reports = grid('reportsManagementGridDx');
		reports.option('editing.allowUpdating', true);
		reports.editRow(reports.getRowIndexByKey(report.ViewId));
		enable('cancelRowManagmentDx', true);
	};

	View.ReportsManagementCancel = function () {
		grid('reportsManagementGridDx').cancelEditData();
		enable('cancelRowManagmentDx', false);
	};

	View.ReportsManagementDelete = function () {
		post('/Management/CheckReportManagementScheduler', { key: report.ViewId }).done(function (check) {
			confirm('Delete the report ' + report.Name + ' and its assignments?' + (check.hasSchedules ? ' Its schedules are deleted too.' : '')).done(function (yes) {
				if (yes) post('/Management/DelReportsManagement', { key: report.ViewId, deleteSchedules: check.hasSchedules }).done(function () {
					grid('reportsManagementGridDx').refresh();
					if ($('#assignmentGridDx').length) grid('assignmentGridDx').refresh();
					notify('Report deleted');
				}).fail(failed);
			});
		}).fail(failed);
	};

	// Defined fields -------------------------------------------------------------------------

	var definedField = null;

	View.DefinedFieldGridOnSelectionChanged = function (e) {
		definedField = e.selectedRowsData[0] || null;
		enable('editDefinedFieldDx', !!definedField);
		enable('deleteDefinedFieldDx', !!definedField);
	};

	View.DefinedFieldGridAdd = function () {
		grid('definedFieldGridDx').addRow();
	};

	View.DefinedFieldGridEdit = function () {
		var fields = grid('definedFieldGridDx');
		fields.option('editing.allowUpdating', true);
		fields.editRow(fields.getRowIndexByKey(definedField.Id));
	};

	View.DefinedFieldGridDelete = function () {
		confirm('Delete the field ' + definedField.Name + '? Its values are removed from every user.').done(function (yes) {
			if (yes) post('/Management/DelDefinedField', { key: definedField.Id }).done(function () {
				grid('definedFieldGridDx').refresh();
			}).fail(failed);
		});
	};

	// Connection profiles --------------------------------------------------------------------

	View.Refresh = function (gridId) {
		grid(gridId).refresh();
	};

	function loadConnectionDetails() {
		post('/ConnectionProfiles/ConnectionDetails', { id: $('#connectionProfileId').val(), connectionType: value('connectionTypeDx') }).done(function (html) {
			$('#connectionDetails').html(html);
		}).fail(failed);
	}

	View.ConnectionProfileAdd = function () {
		$('#connectionProfileId').val(0);
		widget('profileNameDx').option('value', '');
		widget('isPrivateDx').option('value', false);
		widget('connectionTypeDx').option('value', null);
		$('#connectionDetails').empty();
		grid('connectionProfilesGridDx').clearSelection();
	};

	View.ConnectionProfileSelected = function (e) {
		var profile = e.selectedRowsData[0];
		if (!profile) return;
		$('#connectionProfileId').val(profile.ConnectionProfileId);
		widget('profileNameDx').option('value', profile.ProfileName);
		widget('isPrivateDx').option('value', profile.IsPrivate);
		widget('connectionTypeDx').option('value', profile.ConnectionType);
		loadConnectionDetails();
	};

	// A type picked by hand shows that type's fields.
	View.ConnectionTypeChanged = function (e) {
		if (e.event) loadConnectionDetails();
	};

	View.ConnectionProfileSave = function () {
		var details = $('#connectionDetails');
		// Two fields of the form have no id: the SSL/TLS box and the DSN box after its label.
		var ssl = details.find('.dx-checkbox').filter(function () { return $(this).text().trim() === 'SSL/TLS'; });
		var dsn = details.find('label').filter(function () { return $(this).text().indexOf('DNS Name') === 0; }).next();
		var server = value('serverDx'), port = value('portDx'), instance = value('instanceDx');
		post('/ConnectionProfiles/SaveConnectionProfile', {
			ConnectionProfileId: $('#connectionProfileId').val(),
			ProfileName: value('profileNameDx'),
			ConnectionType: value('connectionTypeDx'),
			IsPrivate: !!value('isPrivateDx'),
			Server: (server || '') + (port ? ':' + port : '') + (instance ? '\\' + instance : ''),
			Database: value('databaseDx'),
			UserName: value('usernameDx'),
			Password: value('passwordDx'),
			Encrypted: !!value('encryptedDx'),
			TrustedConnection: !!value('trustedDx'),
			TrustServerCertificate: !!value('trustservercertificateDx'),
			TLSSL: ssl.length ? !!value(ssl) : false,
			DSN: dsn.length ? value(dsn) : '',
			SelectProduct: value('productsDx'),
			APIKey: value('apiKeyDx'),
			ReportName: value('reprotNameDx'),
			ClientId: value('customerIdDx'),
			Parameters: value('parametersCDx'),
			Organization: value('orgNameDx')
		}).done(function (id) {
			// A new profile's id comes back: a second Save updates it.
			$('#connectionProfileId').val(id);
			grid('connectionProfilesGridDx').refresh();
			notify('Connection profile saved');
		}).fail(failed);
	};

	View.TestConnection = function () {
		var name = value('profileNameDx');
		if (!name) return notify('Save the profile first.', 'warning');
		post('/ConnectionProfiles/TestConnection', { profileName: name }).done(function () {
			notify('The connection ' + name + ' works.');
		}).fail(failed);
	};

	// The form's own Test Connection buttons test the saved profile.
	$(document).on('click', '#connectionDetails .dx-button', function () {
		if ($(this).text().trim() === 'Test Connection') View.TestConnection();
	});

	View.ConnectionProfileDelete = function () {
		var id = +$('#connectionProfileId').val();
		if (!id) return notify('Select a profile first.', 'warning');
		confirm('Delete the connection profile ' + value('profileNameDx') + '?').done(function (yes) {
			if (yes) post('/ConnectionProfiles/DeleteConnectionProfile', { key: id }).done(function () {
				View.ConnectionProfileAdd();
				grid('connectionProfilesGridDx').refresh();
				notify('Connection profile deleted');
			}).fail(failed);
		});
	};
})();
