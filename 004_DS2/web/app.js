// Diagnost — страница веб-интерфейса. Всё через /api/* с ключом в заголовке X-Diagnost-Token.
'use strict';
var TOKEN = document.querySelector('meta[name="diagnost-token"]').content;
var MODE = parseInt(document.querySelector('meta[name="diagnost-mode"]').content, 10) || 0;
var POST = ['run', 'job', 'link', 'stop', 'set', 'aiask', 'aiclear', 'aiopen', 'aidel', 'findjobs'];
var outTab = 'info', curTab = 'ops', shownWarn = null, shownNotice = null;

function $(id) { return document.getElementById(id); }
function el(tag, cls, text) {
  var e = document.createElement(tag);
  if (cls) e.className = cls;
  if (text != null) e.textContent = text;
  return e;
}
function btn(text, fn, cls) { var b = el('button', cls, text); b.onclick = fn; return b; }
function clear(e) { while (e.firstChild) e.removeChild(e.firstChild); return e; }
function qs(o) {
  var a = [];
  for (var k in o) if (o[k] != null) a.push(encodeURIComponent(k) + '=' + encodeURIComponent(o[k]));
  return a.length ? '?' + a.join('&') : '';
}
function note(text, err) {
  var d = el('div', err ? 'err' : '', text);
  $('note').appendChild(d);
  setTimeout(function () { if (d.parentNode) d.parentNode.removeChild(d); }, 8000);
}

// Запрос к программе. POST — с телом JSON (q/key), остальные аргументы — в строке запроса.
function api(name, args, body) {
  var post = POST.indexOf(name) >= 0;
  var opt = { method: post ? 'POST' : 'GET', headers: { 'X-Diagnost-Token': TOKEN }, cache: 'no-store' };
  if (post) { opt.headers['Content-Type'] = 'application/json'; opt.body = JSON.stringify(body || {}); }
  return fetch('/api/' + name + qs(args), opt).then(function (r) {
    // ключ меняется при каждом запуске сервера: старая вкладка перечитывает страницу
    if (r.status === 401 && !sessionStorage.getItem('dgReload')) { sessionStorage.setItem('dgReload', '1'); location.reload(); }
    return r.json();
  }).then(function (j) {
    sessionStorage.removeItem('dgReload');
    if (j && j.ok === false && j.error) note(j.error, true);
    return j || {};
  }).catch(function (e) { note('нет связи с программой: ' + e, true); return { ok: false }; });
}

function table(head, rows) {
  var t = el('table'), tr = el('tr');
  head.forEach(function (h) { tr.appendChild(el('th', '', h)); });
  t.appendChild(tr);
  rows.forEach(function (r) {
    var row = el('tr');
    r.forEach(function (c) { var td = el('td'); if (c instanceof Node) td.appendChild(c); else td.textContent = c == null ? '' : c; row.appendChild(td); });
    t.appendChild(row);
  });
  return t;
}
function link(text, fn) { var a = el('a', '', text); a.onclick = fn; return a; }
function runLink(url) {
  api('link', { url: url }).then(function (j) {
    if (j.pending) note('ждём подтверждения в окне программы: ' + j.pending);
    else if (j.ok) { note('выполняется: ' + j.done); showTab('ops'); }
  });
}

// ---------- вкладки ----------
var loaders = {};
function showTab(name) {
  curTab = name;
  Array.prototype.forEach.call(document.querySelectorAll('#tabs button'), function (b) { b.classList.toggle('on', b.dataset.tab === name); });
  Array.prototype.forEach.call(document.querySelectorAll('section'), function (s) { s.hidden = s.id !== 't-' + name; });
  if (loaders[name]) loaders[name]();
}
Array.prototype.forEach.call(document.querySelectorAll('#tabs button'), function (b) { b.onclick = function () { showTab(b.dataset.tab); }; });

// ---------- статус ----------
function loadStatus() {
  return api('status').then(function (s) {
    if (!s.ok) return;
    var p = [];
    p.push(s.busy ? '⏳ ' + (s.opTitle || ('операция ' + s.op)) + (s.progress ? ' — ' + s.progress : '') : 'готов');
    p.push((s.bmw ? 'профиль ' : 'марка ') + (s.profile || '—'));
    if (s.vin) p.push('VIN ' + s.vin);
    if (s.vehicle) p.push(s.vehicle);
    p.push((s.voltApprox ? '≈' : '') + s.volt + ' В');
    p.push(s.comm ? 'связь есть' : (s.cable || s.adapterName ? 'адаптер есть, связи нет' : 'адаптера нет'));
    if (s.paused) p.push('опрос на паузе');
    $('status').textContent = p.join(' · ');
    $('btnStop').disabled = !s.busy && !s.liveRun;
    if (s.warn && s.warn !== shownWarn) note(s.warn, true);
    if (s.notice && s.notice !== shownNotice) note(s.notice);
    shownWarn = s.warn; shownNotice = s.notice;
    $('probe').checked = !s.paused;
    $('waitMode').value = s.waitMode;
    var ad = $('adapter'), want = s.pinned || 'auto';
    if (ad.options.length !== s.adapters.length + 1) {
      clear(ad); ad.appendChild(new Option('авто', 'auto'));
      s.adapters.forEach(function (a) { ad.appendChild(new Option((a.name || a.id) + (a.port ? ' (' + a.port + ')' : '') + (a.active ? ' — активен' : ''), a.id)); });
      ad.value = want;
    }
  });
}
$('btnStop').onclick = function () { api('stop').then(function () { note('остановка запрошена'); }); };

// ---------- операции и вывод ----------
function loadOps() {
  api('ops').then(function (j) {
    if (!j.ok) return;
    var box = clear($('ops'));
    j.commands.forEach(function (c) {
      var b = btn(c.name, function () {
        if (c.write && !confirm('Пишущая операция «' + c.about + '». Подтвердить её нужно будет и в окне программы. Продолжить?')) return;
        api('run', { cmd: c.name }).then(function (r) {
          if (r.started) note('запущено: ' + r.started);
          else if (r.pending) note('ждём подтверждения в окне программы: ' + r.pending);
          loadOut();
        });
      }, c.write ? 'write' : '');
      b.title = c.about;
      if (c.write && MODE < 2) b.disabled = true;
      box.appendChild(b);
    });
  });
}
// Текст панели с раскраской (spans) и ссылками (links); ссылки уходят в /api/link.
function renderRich(box, j) {
  clear(box);
  var text = j.text || '', cuts = [0, text.length];
  j.spans.forEach(function (s) { cuts.push(s.s, s.s + s.l); });
  j.links.forEach(function (l) { cuts.push(l.s, l.s + l.l); });
  cuts = cuts.filter(function (v, i, a) { return v >= 0 && v <= text.length && a.indexOf(v) === i; }).sort(function (a, b) { return a - b; });
  for (var i = 0; i + 1 < cuts.length; i++) {
    var a = cuts[i], b = cuts[i + 1], cls = [], url = null;
    j.spans.forEach(function (s) { if (s.s <= a && s.s + s.l >= b) cls.push(s.k); });
    j.links.forEach(function (l) { if (l.s <= a && l.s + l.l >= b) url = l.url; });
    var part = text.substring(a, b), n;
    if (url) { n = link(part, (function (u) { return function () { runLink(u); }; })(url)); if (cls.length) n.className = cls.join(' '); }
    else if (cls.length) n = el('span', cls.join(' '), part);
    else n = document.createTextNode(part);
    box.appendChild(n);
  }
}
function loadOut() {
  return api('out', { tab: outTab }).then(function (j) {
    if (!j.ok) return;
    var box = $('out'), atEnd = box.scrollTop + box.clientHeight >= box.scrollHeight - 20;
    renderRich(box, j);
    if (atEnd) box.scrollTop = box.scrollHeight;
  });
}
Array.prototype.forEach.call(document.querySelectorAll('[data-out]'), function (b) {
  b.onclick = function () {
    outTab = b.dataset.out;
    Array.prototype.forEach.call(document.querySelectorAll('[data-out]'), function (x) { x.classList.toggle('on', x === b); });
    loadOut();
  };
});
$('btnWait').onclick = function () {
  note('жду окончания операции…');
  api('wait', { sec: 300 }).then(function (j) { note(j.busy ? 'операция ещё идёт' : 'операция закончилась за ' + j.waitedSec + ' с'); loadOut(); });
};
loaders.ops = function () { loadOps(); loadOut(); };

// ---------- ошибки, описание ошибки ----------
function loadErrors() {
  api('errors').then(function (j) {
    var box = clear($('errors'));
    if (!j.ok) return;
    if (!j.has) { box.textContent = j.busy ? 'идёт опрос…' : 'опроса ошибок ещё не было — кнопка «errors» на вкладке «Операции»'; return; }
    box.appendChild(el('div', 'dim', 'опрос ' + (j.stamp || '') + (j.vin ? ' · VIN ' + j.vin : '') + (j.prev ? ' · прошлый ' + j.prev : '')));
    j.mods.forEach(function (m) {
      var c = el('div', 'card');
      c.appendChild(el('b', '', m.label + ' (' + m.sgbd + ')'));
      c.appendChild(el('span', m.resp ? 'ok' : 'dim', m.resp ? '  отвечает' : '  не отвечает'));
      m.faults.forEach(function (f) {
        var d = el('div', f.isNew ? 'new' : '');
        d.appendChild(link(f.code, function () { loadFault(f.code, m.sgbd); }));
        d.appendChild(document.createTextNode(' ' + (f.text || '') + (f.extra ? ' · ' + f.extra : '') + (f.isNew ? ' (новая)' : '')));
        c.appendChild(d);
      });
      (m.shadow || []).forEach(function (s) { c.appendChild(el('div', 'dim', 'теневая: ' + (s.code || s) + ' ' + (s.text || ''))); });
      box.appendChild(c);
    });
    if (j.gone && j.gone.length) box.appendChild(el('div', 'ok', 'пропали с прошлого раза: ' + j.gone.map(function (g) { return (g.label || g.sgbd) + ' ' + g.code; }).join(', ')));
    if (j.skipped && j.skipped.length) box.appendChild(el('div', 'dim', 'пропущены: ' + j.skipped.join(', ')));
    if (j.dupes && j.dupes.length) box.appendChild(el('div', 'dim', j.dupes.join('; ')));
  });
}
function loadFault(code, sgbd) {
  api('fault', { code: code, sgbd: sgbd }).then(function (j) {
    var c = clear($('fault'));
    c.hidden = false;
    if (!j.ok) return;
    if (!j.found) { c.textContent = code + ': описания в базе нет'; return; }
    c.appendChild(el('b', '', j.code + ' — ' + (j.title || '')));
    c.appendChild(el('p', '', j.desc || ''));
    [['Причины', j.causes], ['Что проверить', j.steps], ['Связанные', j.related]].forEach(function (p) {
      if (!p[1] || !p[1].length) return;
      c.appendChild(el('div', 'b', p[0]));
      var ul = el('ul');
      p[1].forEach(function (x) { ul.appendChild(el('li', '', typeof x === 'string' ? x : JSON.stringify(x))); });
      c.appendChild(ul);
    });
  });
}
$('btnErrors').onclick = loadErrors;
loaders.errors = loadErrors;

// ---------- датчики ----------
function loadLive() {
  api('live').then(function (j) {
    var box = clear($('live'));
    if (!j.ok) return;
    box.appendChild(el('div', 'dim', (j.run ? 'живой режим, цикл ' + j.cycle : (j.kind === 'snap' ? 'снимок' : 'нет данных')) + (j.stamp ? ' · ' + j.stamp : '')));
    box.appendChild(btn(j.run ? 'Остановить живой режим' : 'Запустить живой режим', function () { runLink(j.run ? 'http://diagnost/livemonstop' : 'http://diagnost/livemon'); }));
    box.appendChild(table(['группа', 'параметр', 'значение', 'ед.'], (j.params || []).map(function (p) {
      var v = el('span', (p.min != null && +p.val < p.min) || (p.max != null && +p.val > p.max) ? 'err b' : '', p.val);
      return [p.grp, p.name, v, p.unit];
    })));
  });
}
$('btnLive').onclick = loadLive;
loaders.live = loadLive;

// ---------- активации ----------
function loadActs() {
  api('acts').then(function (j) {
    var box = clear($('acts'));
    if (!j.ok) return;
    if (!j.has) { box.textContent = j.busy ? 'идёт поиск…' : 'поиска активаций ещё не было — команда «acts» на вкладке «Операции»'; return; }
    box.appendChild(el('div', 'dim', 'найдено ' + j.total + ' · ' + (j.stamp || '')));
    j.mods.forEach(function (m) {
      box.appendChild(el('h4', '', m.label + ' (' + m.sgbd + ')'));
      box.appendChild(table(['активация', 'описание', 'риск', 'условие', ''], m.acts.map(function (a) {
        var b = btn('Запустить', function () { runLink('http://diagnost/act/' + encodeURIComponent(m.sgbd + '~' + a.job)); }, 'write');
        if (MODE < 2) b.disabled = true;
        return [a.shown || a.job, a.desc, a.risk, a.cond, b];
      })));
    });
  });
}
$('btnActs').onclick = loadActs;
loaders.acts = loadActs;

// ---------- сервис: функции, поиск job'ов, читающий job ----------
loaders.svc = function () {
  api('svcdefs').then(function (j) {
    var box = clear($('svcdefs'));
    if (!j.ok) return;
    box.appendChild(table(['функция', 'блок', 'риск', 'описание', ''], j.defs.map(function (d) {
      var b = btn('Открыть', function () { runLink(d.id === 'dpfregen' ? 'http://diagnost/dpfregen' : 'http://diagnost/svc/' + d.id); }, 'write');
      if (MODE < 2) b.disabled = true;
      return [d.name, d.sgbd || d.mod, d.risk, d.desc, b];
    })));
  });
};
$('btnFind').onclick = function () {
  api('findjobs', { mod: $('fjMod').value }, { key: $('fjKey').value }).then(function (j) {
    var box = clear($('fjOut'));
    if (!j.ok) return;
    box.appendChild(table(['job', 'пишет'], j.jobs.map(function (x) {
      return [link(x.job, function () { $('jobSgbd').value = j.sgbd; $('jobName').value = x.job; }), x.writes ? 'да' : 'нет'];
    })));
  });
};
$('btnJob').onclick = function () {
  api('job', { sgbd: $('jobSgbd').value, job: $('jobName').value, arg: $('jobArg').value }).then(function (j) {
    $('jobOut').textContent = (j.jobStatus ? 'JOB_STATUS: ' + j.jobStatus + '\n' : '') +
      (j.sets || []).map(function (s, i) { return 'set ' + i + ': ' + Object.keys(s).map(function (k) { return k + '=' + s[k]; }).join(', '); }).join('\n');
  });
};

// ---------- кодирование ----------
function loadFun() {
  api('fun').then(function (j) {
    if (!j.ok) return;
    var fm = clear($('funMod'));
    j.mods.forEach(function (m) { fm.appendChild(new Option(m, m)); });
    fm.value = j.mod;
    var fv = clear($('funVar'));
    j.vars.forEach(function (v, i) { fv.appendChild(new Option(v.module + ' CI ' + v.ci + ' (' + v.count + ')', i)); });
    fv.value = j.varIdx;
    $('funInfo').textContent = (j.info || '') + (j.status ? ' · ' + j.status : '') + ' · к записи: ' + j.pending;
    var box = clear($('fun'));
    box.appendChild(table(['функция', 'категория', 'сейчас', 'будет', 'изменить'], j.funcs.map(function (f) {
      var sel = el('select');
      sel.appendChild(new Option('— не менять —', ''));
      (f.vals || []).forEach(function (v) { sel.appendChild(new Option(v, v)); });
      if (f.pend) sel.value = f.pend;
      sel.onchange = function () { api('set', { fun: f.i, val: sel.value }).then(loadFun); };
      return [f.label || f.name, f.cat, f.cur, f.pend || '', f.vals ? sel : ''];
    })));
  });
}
$('funMod').onchange = function () { api('set', { funmod: $('funMod').value }).then(loadFun); };
$('funVar').onchange = function () { api('set', { funvar: $('funVar').value }).then(loadFun); };
$('btnFun').onclick = loadFun;
$('btnFunDry').onclick = function () { api('fundry').then(function (j) { $('funDry').hidden = false; $('funDry').textContent = j.text || ''; }); };
loaders.fun = loadFun;

// ---------- графики ----------
function loadGraph() {
  api('graph').then(function (j) {
    if (!j.ok) return;
    $('tripMode').value = j.mode; $('tripPreset').value = j.preset;
    $('graphStat').textContent = (j.run ? 'идёт запись · ' : '') + (j.stat || '');
    var box = clear($('graphParams')), groups = {};
    j.params.forEach(function (p) {
      groups[p.grp] = 1;
      var l = el('label'), c = el('input');
      c.type = 'checkbox'; c.checked = p.on;
      c.onchange = function () { api('set', { tripcheck: p.name, on: c.checked ? 1 : 0 }).then(loadGraphData); };
      l.appendChild(c); l.appendChild(el('span', '', p.name + ' '));
      l.style.color = p.color;
      l.ondblclick = function () { api('set', { tripsolo: p.name }).then(loadGraph); };
      box.appendChild(l);
    });
    Object.keys(groups).forEach(function (g) { box.appendChild(btn('группа: ' + g, function () { api('set', { tripgroup: g, on: 1 }).then(loadGraph); })); });
    loadGraphData();
  });
  api('graphlogs').then(function (j) {
    var s = clear($('tripLogs'));
    (j.logs || []).forEach(function (l) { s.appendChild(new Option(l.name + ' (' + l.kb + ' КБ, ' + l.date + ')', l.name)); });
  });
}
function loadGraphData() {
  api('graphdata', { max: 800 }).then(function (j) {
    var cv = $('chart'), g = cv.getContext('2d'), W = cv.width, H = cv.height;
    g.clearRect(0, 0, W, H);
    var lg = clear($('legend'));
    if (!j.ok || !j.series) return;
    var dur = j.dur || 1;
    j.series.forEach(function (s) {
      if (!s.pts.length) return;
      var mn = Infinity, mx = -Infinity;
      s.pts.forEach(function (p) { if (p[1] < mn) mn = p[1]; if (p[1] > mx) mx = p[1]; });
      if (mx === mn) { mx += 1; mn -= 1; }
      g.strokeStyle = s.color; g.beginPath();
      s.pts.forEach(function (p, i) {
        var x = p[0] / dur * (W - 10) + 5, y = H - 5 - (p[1] - mn) / (mx - mn) * (H - 10);
        if (i) g.lineTo(x, y); else g.moveTo(x, y);
      });
      g.stroke();
      lg.appendChild(el('span', '', s.name + (s.unit ? ' [' + s.unit + ']' : '') + ': ' + mn.toFixed(1) + '…' + mx.toFixed(1) + '   ')).style.color = s.color;
    });
  });
}
$('tripMode').onchange = function () { api('set', { tripmode: $('tripMode').value }).then(loadGraph); };
$('tripPreset').onchange = function () { api('set', { trippreset: $('tripPreset').value }).then(loadGraph); };
$('tripAll1').onclick = function () { api('set', { tripall: 1 }).then(loadGraph); };
$('tripAll0').onclick = function () { api('set', { tripall: 0 }).then(loadGraph); };
$('btnGraph').onclick = loadGraph;
$('btnTripLog').onclick = function () { if ($('tripLogs').value) api('set', { triplog: $('tripLogs').value }).then(loadGraph); };
loaders.graph = loadGraph;

// ---------- история машин и снимки ошибок ----------
function loadHistory() {
  api('history').then(function (j) {
    var box = clear($('history'));
    if (!j.ok) return;
    box.appendChild(table(['VIN', 'профиль', 'впервые', 'последний раз', 'событий', 'снимков', 'ошибок'], j.cars.map(function (c) {
      return [link(c.vin, function () { loadCar(c.vin); }), c.profile, c.first, c.last, c.events, link(String(c.snaps), function () { loadSnaps(c.vin); }), c.lastFaults];
    })));
    box.appendChild(table(['время', 'VIN', 'событие', ''], j.feed.map(function (f) { return [f.t, f.vin, f.kind, f.note]; })));
  });
}
function loadCar(vin) {
  api('history', { vin: vin }).then(function (j) {
    var box = clear($('histCar'));
    if (!j.ok) return;
    box.appendChild(el('h4', '', 'VIN ' + j.vin));
    box.appendChild(btn('Снимки ошибок', function () { loadSnaps(vin); }));
    box.appendChild(table(['время', 'событие', 'профиль', ''], j.events.map(function (e) { return [e.t, e.kind, e.profile, e.note]; })));
  });
}
function loadSnaps(vin) {
  api('errsnaps', { vin: vin }).then(function (j) {
    var box = clear($('histCar'));
    if (!j.ok) return;
    box.appendChild(el('h4', '', 'Снимки ошибок · VIN ' + j.vin));
    box.appendChild(table(['дата', 'блоков', 'ответили', 'ошибок'], j.snaps.map(function (s) {
      return [link(s.date, function () { loadSnap(vin, s.id); }), s.mods, s.resp, s.faults];
    })));
  });
}
function loadSnap(vin, id) {
  api('errsnap', { vin: vin, id: id }).then(function (j) {
    var box = clear($('histCar'));
    if (!j.ok) return;
    box.appendChild(el('h4', '', 'Снимок ' + j.date + (j.prev ? ' (сравнение с ' + j.prev + ')' : '')));
    box.appendChild(btn('← к списку', function () { loadSnaps(vin); }));
    j.mods.forEach(function (m) {
      box.appendChild(el('div', 'b', m.label + ' (' + m.sgbd + ')' + (m.resp ? '' : ' — не ответил')));
      m.faults.forEach(function (f) { box.appendChild(el('div', f.isNew ? 'new' : '', f.code + ' ' + (f.text || '') + (f.extra ? ' · ' + f.extra : ''))); });
    });
    if (j.gone && j.gone.length) box.appendChild(el('div', 'ok', 'пропали: ' + j.gone.map(function (g) { return g.label + ' ' + g.code; }).join(', ')));
  });
}
$('btnHist').onclick = loadHistory;
loaders.history = loadHistory;

// ---------- ИИ-чат ----------
var aiTimer = null;
function loadAi() {
  api('ai').then(function (j) {
    if (!j.ok) return;
    $('aiTitle').textContent = j.title || '';
    $('aiStatus').textContent = j.status || '';
    var box = clear($('aiMsgs'));
    j.messages.forEach(function (m) { box.appendChild(el('div', m.role, (m.role === 'user' ? 'Вы: ' : m.role === 'system' ? '' : 'Диагност: ') + m.text)); });
    box.scrollTop = box.scrollHeight;
    $('btnAsk').disabled = j.busy;
    clearTimeout(aiTimer);
    if (j.busy) aiTimer = setTimeout(loadAi, 1500); else loadDialogs();
  });
}
function loadDialogs() {
  api('aidialogs').then(function (j) {
    var box = clear($('aiDialogs'));
    if (!j.ok) return;
    j.dialogs.forEach(function (d) {
      var row = el('div', d.key === j.cur ? 'b' : '');
      row.appendChild(link(d.title, function () { api('aiopen', null, { key: d.key }).then(loadAi); }));
      row.appendChild(el('div', 'dim', d.when + ' · ' + d.count + ' · ' + d.preview));
      row.appendChild(btn('удалить', function () { if (confirm('Удалить разговор «' + d.title + '»?')) api('aidel', null, { key: d.key }).then(loadAi); }));
      box.appendChild(row);
    });
  });
}
$('btnAsk').onclick = function () {
  var q = $('aiQ').value.trim();
  if (!q) return;
  api('aiask', null, { q: q }).then(function (j) { if (j.ok) { $('aiQ').value = ''; loadAi(); } });
};
$('aiCtx').onchange = function () { api('set', { aictx: $('aiCtx').checked ? 1 : 0 }); };
$('btnAiClear').onclick = function () { if (confirm('Очистить разговор?')) api('aiclear').then(loadAi); };
loaders.ai = loadAi;

// ---------- настройки ----------
function loadProfiles() {
  api('profiles').then(function (j) {
    var s = clear($('profile'));
    if (!j.ok) return;
    j.profiles.forEach(function (p) { s.appendChild(new Option(p, p)); });
    s.value = j.current;
  });
}
$('waitMode').onchange = function () { api('set', { waitmode: $('waitMode').value }); };
$('probe').onchange = function () { api('set', { probe: $('probe').checked ? 1 : 0 }).then(loadStatus); };
$('profile').onchange = function () { api('set', { profile: $('profile').value }).then(loadStatus); };
$('btnAdapter').onclick = function () {
  api('set', { adapter: $('adapter').value, as: $('asKline').checked ? 'kline' : null }).then(function (j) { if (j.ok) note('адаптер: ' + j.applied); });
};
$('btnHelp').onclick = function () { api('help').then(function (j) { $('help').textContent = JSON.stringify(j, null, 1); }); };
loaders.set = function () { loadProfiles(); loadStatus(); };

// ---------- опрос ----------
setInterval(function () {
  loadStatus();
  if (curTab === 'ops') loadOut();
  if (curTab === 'live' && $('liveAuto').checked) loadLive();
}, 2000);
loadStatus();
showTab('ops');
