// The bundled launcher page: each control calls the launcher through window.bridge and shows the answer.
(function () {
    function $(id) { return document.getElementById(id); }
    function show(value) { $('answer').textContent = JSON.stringify(value, null, 2); return value; }
    function call(verb, args) {
        return window.bridge.invoke(verb, args).then(show, function (error) { show({ verb: verb, error: error }); throw error; });
    }
    function fill(select, rows, value, text) {
        select.innerHTML = '';
        rows.forEach(function (row) {
            var option = document.createElement('option');
            option.value = value(row); option.textContent = text(row); option.selected = !!row.selected;
            select.appendChild(option);
        });
    }
    var servers = [];
    function locales() {
        var server = servers.filter(function (s) { return s.id === $('server').value; })[0];
        fill($('lang'), server ? server.locales : [], function (l) { return l.lang; }, function (l) { return l.lang; });
    }
    document.addEventListener('click', function (e) {
        var verb = e.target.getAttribute && e.target.getAttribute('data-verb');
        if (verb) call(verb, e.target.getAttribute('data-args') === 'type' ? { type: $('type').value } : {});
    });
    $('server').onchange = locales;
    $('servers').onclick = function () {
        call('servers/list').then(function (list) {
            servers = list.servers;
            fill($('server'), servers, function (s) { return s.id; }, function (s) { return s.title; });
            if (list.selection) $('server').value = list.selection.serverId;
            locales();
            if (list.selection) $('lang').value = list.selection.lang;
        });
    };
    $('select-server').onclick = function () { call('servers/select', { server: $('server').value, lang: $('lang').value }); };
    $('settings').onclick = function () {
        call('settings/get').then(function (s) {
            ['speedLimitMbps', 'downloadThreads', 'closeAction', 'autostart'].forEach(function (k) { $(k).value = s[k]; });
            $('backgroundCheck').checked = s.backgroundCheck;
        });
    };
    $('save-settings').onclick = function () {
        call('settings/set', {
            speedLimitMbps: +$('speedLimitMbps').value, downloadThreads: +$('downloadThreads').value,
            backgroundCheck: $('backgroundCheck').checked, closeAction: $('closeAction').value, autostart: $('autostart').value
        });
    };
    $('mirrors').onclick = function () {
        call('cdn/list').then(function (list) {
            fill($('mirror'), list.servers, function (m) { return m.id; }, function (m) { return m.title + (m.pinned ? ' *' : ''); });
        });
    };
    $('pin').onclick = function () { call('cdn/pin', { id: $('mirror').value }); };
    $('accounts').onclick = function () {
        call('accounts/list').then(function (list) {
            fill($('account'), list, function (a) { return a.id; }, function (a) { return a.name || a.login; });
        });
    };
    $('select-account').onclick = function () { call('accounts/select', { id: +$('account').value }); };
    $('remove-account').onclick = function () { call('accounts/remove', { id: +$('account').value }).then($('accounts').onclick); };
    $('start-game').onclick = function () { call('game/start', { accountId: +$('account').value }); };
    window.bridge.on('update/progress', function (e) {
        $('overall').value = e.overallPercent || 0;
        $('progress').textContent = (e.name || '') + ' ' + (e.filePercent || 0) + '%';
    });
    ['update/stage', 'update/error', 'update/finished', 'update/mirror', 'update/throttled', 'cdn/measured',
        'selfupdate/available', 'selfupdate/progress', 'selfupdate/ready', 'selfupdate/cancelled', 'selfupdate/failed']
        .forEach(function (name) {
            window.bridge.on(name, function (e) { $('events').textContent = name + ' ' + JSON.stringify(e) + '\n' + $('events').textContent; });
        });
    call('launcher/state');
})();
