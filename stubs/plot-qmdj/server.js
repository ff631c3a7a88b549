// Stand-in for the external chart site, for local runs and tests.
// Serves on 127.0.0.1:$PORT (default 5310):
//   GET /tools/plot-qmdj            outer page holding iframe#blockrandom
//   GET /tools/plot-qmdj/frame      the form; with ?year=&month=&day=&hour=&min=&zone= also the chart
//   GET /tools/plot-qmdj/templates  stems and branches for cutting recognition templates
// Layout (see shared/chart-site.md): every position below is relative to the frame's
// <body> (margin 0, height 1690 so it is non-empty and fits the 1700 px iframe unscrolled).
// table[width='860px'] has its left edge at L = 20, top 390, height 1290;
//   bazi box      (20, 400)  470 x 234
//   .qmdj-grid    (20, 664)  538 x 600
//   details box   (568, 664) 294 x 503, duty door name alone in box crop (168,188)-(222,210)
const http = require('node:http');
const { computeChart } = require('./chart');

const PORT = Number(process.env.PORT) || 5310;
const L = 20, TOP = 390; // table position in the body
const CJK = "font-family:'Noto Sans CJK SC';font-weight:700;line-height:1;color:#000";
const LATIN = "font-family:Arial,'Liberation Sans',sans-serif;line-height:1;color:#000";

const PINYIN = {
  甲: 'Jia', 乙: 'Yi', 丙: 'Bing', 丁: 'Ding', 戊: 'Wu', 己: 'Ji', 庚: 'Geng', 辛: 'Xin', 壬: 'Ren', 癸: 'Gui',
  子: 'Zi', 丑: 'Chou', 寅: 'Yin', 卯: 'Mao', 辰: 'Chen', 巳: 'Si', 午: 'Wu', 未: 'Wei', 申: 'Shen', 酉: 'You', 戌: 'Xu', 亥: 'Hai',
};
const py = (s) => [...s].map((c) => PINYIN[c]).join('');

// One absolutely positioned piece of text.
const text = (x, y, size, str, style = CJK) =>
  `<div style="position:absolute;left:${x}px;top:${y}px;font-size:${size}px;white-space:nowrap;${style}">${str}</div>`;
// A white absolutely positioned box; x, y are body-relative, converted to the table's frame.
const box = (x, y, w, h, inner, cls = '') =>
  `<div${cls ? ` class="${cls}"` : ''} style="position:absolute;left:${x - L}px;top:${y - TOP}px;width:${w}px;height:${h}px;background:#fff">${inner}</div>`;

function baziBox(c) {
  const cols = [['Hour', c.pillars.hour], ['Day', c.pillars.day], ['Month', c.pillars.month], ['Year', c.pillars.year]];
  const inner = cols.map(([label, p], i) => {
    const x = 30 + 100 * i;
    return text(x, 10, 11, label, 'font-family:Arial,sans-serif;line-height:1;color:#888') +
      text(x, 40, 36, p[0]) + text(x, 150, 36, p[1]);
  }).join('');
  return box(L, 400, 470, 234, inner);
}

// Lo Shu order, rows top to bottom; column and row ranges inside the 538 x 600 grid.
const LAYOUT = [[4, 9, 2], [3, 5, 7], [8, 1, 6]];
const COLS = [[0, 179], [185, 364], [367, 538]];
const ROWS = [[0, 200], [206, 406], [406, 600]];

function cell(c, p) {
  if (p === 5) return text(36, 95, 16, `${c.dun === 'yang' ? 'Yang' : 'Yin'} ${c.ju}`, LATIN);
  const q = c.palaces[p];
  let s = text(62, 15, 20, q.god) + text(62, 80, 20, q.star) + text(62, 145, 20, q.door) +
    text(140, 70, 24, q.upper) + text(140, 150, 24, q.lower);
  if (c.qin.palace === p) s += text(6, 72, 20, '天禽') + text(16, 110, 24, c.qin.stem);
  if (c.horse.palace === p) {
    s += text(125, 4, 22, '马', CJK.replace('#000', '#c00000'));
    if (c.horse.isVoid) s += text(125, 30, 22, '●');
  }
  if (c.voidPalaces.includes(p)) s += text(62, 172, 20, '●');
  return s;
}

function grid(c) {
  const cells = LAYOUT.flatMap((row, r) => row.map((p, k) => {
    const [x0, x1] = COLS[k], [y0, y1] = ROWS[r];
    return `<div style="position:absolute;left:${x0}px;top:${y0}px;width:${x1 - x0}px;height:${y1 - y0}px;box-shadow:inset 0 0 0 1px #e0e0e0">${cell(c, p)}</div>`;
  })).join('');
  return box(L, 664, 538, 600, cells, 'qmdj-grid');
}

function details(c) {
  const lines = [
    `Ju: ${c.dun === 'yang' ? 'Yang' : 'Yin'} ${c.ju}`,
    `Xun: ${py(c.xun)}`,
    `Void: ${py(c.voidBranches[0])} ${py(c.voidBranches[1])}`,
    `Horse: ${py(c.horse.branch)}`,
  ];
  const inner = lines.map((l, i) => text(10, 20 + 24 * i, 14, l, LATIN)).join('') +
    text(10, 160, 14, 'Duty door:', LATIN) +
    // The name alone in the crop (168,188)-(222,210), squeezed so the widest names
    // (ShangMen, ShengMen, ~82 px at 17px Arial) end up 51 px wide.
    text(169, 190, 17, c.dutyDoorName, LATIN + ';transform:scaleX(0.62);transform-origin:0 0');
  return box(L + 548, 664, 294, 503, inner);
}

const RANGES = { year: [1924, 2064], month: [1, 12], day: [1, 31], hour: [0, 23], min: [0, 59], zone: [-12, 14] };
const DEFAULTS = { year: 1924, month: 1, day: 1, hour: 0, min: 0, zone: 8 };

function framePage(query) {
  const v = {};
  let ok = true;
  for (const [k, [lo, hi]] of Object.entries(RANGES)) {
    const n = query.has(k) && /^-?\d+$/.test(query.get(k)) ? Number(query.get(k)) : NaN;
    if (n >= lo && n <= hi) v[k] = n; else { v[k] = DEFAULTS[k]; ok = false; }
  }
  const selects = Object.entries(RANGES).map(([k, [lo, hi]]) => {
    let opts = '';
    for (let n = lo; n <= hi; n++) opts += `<option value="${n}"${n === v[k] ? ' selected' : ''}>${n}</option>`;
    return `<label>${k} <select id="${k}" name="${k}">${opts}</select></label> `;
  }).join('');
  let out = '';
  if ([...query.keys()].some((k) => k in RANGES)) {
    const c = ok ? computeChart(v.year, v.month, v.day, v.hour, v.min, v.zone) : null;
    out = c
      ? `<table width="860px" style="position:absolute;left:${L}px;top:${TOP}px;height:1290px;border-collapse:collapse">` +
        `<tr><td style="padding:0;vertical-align:top"><div style="position:relative;width:860px;height:1290px">` +
        baziBox(c) + grid(c) + details(c) + '</div></td></tr></table>'
      : `<p style="position:absolute;left:${L}px;top:120px;margin:0;font:16px Arial,sans-serif;color:#c00000">Invalid date</p>`;
  }
  return `<!DOCTYPE html><html><head><meta charset="utf-8"><title>Plot QMDJ</title></head>
<body style="margin:0;position:relative;height:${TOP + 1300}px;background:#fff;font:14px Arial,sans-serif">
<form method="get" style="position:absolute;left:${L}px;top:20px;margin:0">${selects}
<input type="submit" id="plot" value="Plot"></form>${out}</body></html>`;
}

// Templates: stem k (0..9, 甲..癸) in the 80x80 slot at (10 + 90k, 10); branch k (0..11, 子..亥)
// at (10 + 90k, 110); each glyph 60px bold Noto Sans CJK SC, line-height 1, at the slot's top left.
function templatesPage() {
  const slot = (ch, k, y) =>
    `<div style="position:absolute;left:${10 + 90 * k}px;top:${y}px;width:80px;height:80px;font-size:60px;${CJK}">${ch}</div>`;
  const body = [...'甲乙丙丁戊己庚辛壬癸'].map((ch, k) => slot(ch, k, 10)).join('') +
    [...'子丑寅卯辰巳午未申酉戌亥'].map((ch, k) => slot(ch, k, 110)).join('');
  return `<!DOCTYPE html><html><head><meta charset="utf-8"><title>Templates</title></head>
<body style="margin:0;position:relative;height:200px;background:#fff">${body}</body></html>`;
}

const OUTER = `<!DOCTYPE html><html><head><meta charset="utf-8"><title>Plot QMDJ</title></head>
<body style="margin:0"><iframe id="blockrandom" src="/tools/plot-qmdj/frame" width="1000" height="1700" frameborder="0"></iframe></body></html>`;

http.createServer((req, res) => {
  const url = new URL(req.url, 'http://localhost');
  let html = null;
  if (req.method === 'GET') {
    if (url.pathname === '/tools/plot-qmdj') html = OUTER;
    else if (url.pathname === '/tools/plot-qmdj/frame') html = framePage(url.searchParams);
    else if (url.pathname === '/tools/plot-qmdj/templates') html = templatesPage();
  }
  res.writeHead(html ? 200 : 404, { 'Content-Type': html ? 'text/html; charset=utf-8' : 'text/plain' });
  res.end(html || 'Not found');
}).listen(PORT, '127.0.0.1', () => console.log(`plot-qmdj stand-in on http://127.0.0.1:${PORT}/tools/plot-qmdj`));
