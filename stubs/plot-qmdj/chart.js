// Stand-in for the external chart site, for local runs and tests.
// Pure chart computation (rotating plate, split-term ju), following the rules in
// shared/chart-site.md, "The chart". computeChart(y, m, d, h, min, zone) returns null
// for an impossible date, otherwise a plain object describing the chart.
const { Solar } = require('lunar-javascript');

const STEMS = '甲乙丙丁戊己庚辛壬癸';
const BRANCHES = '子丑寅卯辰巳午未申酉戌亥';
const RING = [1, 8, 3, 4, 9, 2, 7, 6]; // clockwise round the outer palaces
const STARS = { 1: '天蓬', 2: '天芮', 3: '天冲', 4: '天辅', 5: '天禽', 6: '天心', 7: '天柱', 8: '天任', 9: '天英' };
const DOORS = { 1: '休门', 2: '死门', 3: '伤门', 4: '杜门', 6: '开门', 7: '惊门', 8: '生门', 9: '景门' };
const DOOR_NAMES = { 1: 'XiuMen', 2: 'SiMen', 3: 'ShangMen', 4: 'DuMen', 6: 'KaiMen', 7: 'JingMen', 8: 'ShengMen', 9: 'JinngMen' };
const GODS = ['值符', '螣蛇', '太阴', '六合', '白虎', '玄武', '九地', '九天'];
const EARTH_ORDER = '戊己庚辛壬癸丁丙乙';
const YANG_TERMS = ['冬至', '小寒', '大寒', '立春', '雨水', '惊蛰', '春分', '清明', '谷雨', '立夏', '小满', '芒种'];
const JU = { // term -> ju for upper, middle, lower yuan
  冬至: [1, 7, 4], 惊蛰: [1, 7, 4], 小寒: [2, 8, 5], 大寒: [3, 9, 6], 春分: [3, 9, 6], 立春: [8, 5, 2],
  雨水: [9, 6, 3], 清明: [4, 1, 7], 立夏: [4, 1, 7], 谷雨: [5, 2, 8], 小满: [5, 2, 8], 芒种: [6, 3, 9],
  夏至: [9, 3, 6], 白露: [9, 3, 6], 小暑: [8, 2, 5], 大暑: [7, 1, 4], 秋分: [7, 1, 4], 立秋: [2, 5, 8],
  处暑: [1, 4, 7], 寒露: [6, 9, 3], 立冬: [6, 9, 3], 霜降: [5, 8, 2], 小雪: [5, 8, 2], 大雪: [4, 7, 1],
};
const XUN_YI = { 0: '戊', 10: '己', 20: '庚', 30: '辛', 40: '壬', 50: '癸' }; // xun head index -> 仪
const BRANCH_PALACE = { 子: 1, 丑: 8, 寅: 8, 卯: 3, 辰: 4, 巳: 4, 午: 9, 未: 2, 申: 2, 酉: 7, 戌: 6, 亥: 6 };
const HORSE = { 申: '寅', 子: '寅', 辰: '寅', 寅: '申', 午: '申', 戌: '申', 巳: '亥', 酉: '亥', 丑: '亥', 亥: '巳', 卯: '巳', 未: '巳' };

const mod = (a, n) => ((a % n) + n) % n;
// Index 0..59 of a stem-branch pair in the sixty cycle.
const jiazi = (gz) => mod(6 * STEMS.indexOf(gz[0]) - 5 * BRANCHES.indexOf(gz[1]), 60);
const gz = (i) => STEMS[i % 10] + BRANCHES[i % 12];
const as2 = (p) => (p === 5 ? 2 : p); // palace 5 counts as palace 2

function computeChart(y, m, d, h, min, zone) {
  const local = new Date(Date.UTC(y, m - 1, d, h, min));
  if (local.getUTCFullYear() !== y || local.getUTCMonth() !== m - 1 || local.getUTCDate() !== d) return null;
  // Shift the chosen zone's local time to UTC+8, which lunar-javascript counts in.
  const t = new Date(local.getTime() + (8 - zone) * 3600000);
  const lunar = Solar.fromYmdHms(t.getUTCFullYear(), t.getUTCMonth() + 1, t.getUTCDate(),
    t.getUTCHours(), t.getUTCMinutes(), 0).getLunar();
  const pillars = {
    hour: lunar.getTimeInGanZhi(), day: lunar.getDayInGanZhiExact(),
    month: lunar.getMonthInGanZhiExact(), year: lunar.getYearInGanZhiExact(),
  };
  const term = lunar.getPrevJieQi(false).getName();
  const yang = YANG_TERMS.includes(term);

  // Yuan from the day pillar's head (latest 甲 or 己 day).
  const dayIdx = jiazi(pillars.day);
  const headBranch = BRANCHES[(dayIdx - (dayIdx % 5)) % 12];
  const yuan = '子午卯酉'.includes(headBranch) ? 0 : '寅申巳亥'.includes(headBranch) ? 1 : 2;
  const ju = JU[term][yuan];

  // Earth plate: 戊己庚辛壬癸丁丙乙 from the ju palace, up in yang, down in yin.
  const earth = {};
  for (let k = 0; k < 9; k++) earth[mod(ju - 1 + (yang ? k : -k), 9) + 1] = EARTH_ORDER[k];
  const palaceOf = (stem) => +Object.keys(earth).find((p) => earth[p] === stem);

  // Hour xun and its hidden 仪.
  const hourIdx = jiazi(pillars.hour);
  const xunHead = hourIdx - (hourIdx % 10);
  const yi = XUN_YI[xunHead];
  const yiPalace = palaceOf(yi);
  const dutyHome = as2(yiPalace);

  // Stars: duty star to the palace of the hour stem (甲: its 仪) on the earth plate.
  const hourStem = pillars.hour[0] === '甲' ? yi : pillars.hour[0];
  const starTarget = as2(palaceOf(hourStem));
  const starShift = RING.indexOf(starTarget) - RING.indexOf(dutyHome);
  // Duty door: one palace per hour since the xun's first hour, 1..9 including 5.
  const steps = hourIdx % 10;
  const doorTarget = as2(mod(yiPalace - 1 + (yang ? steps : -steps), 9) + 1);
  const doorShift = RING.indexOf(doorTarget) - RING.indexOf(dutyHome);

  const palaces = {};
  RING.forEach((home, i) => {
    const star = RING[mod(i + starShift, 8)];
    palaces[star] = { ...palaces[star], star: STARS[home], upper: earth[home], lower: earth[star] };
    const door = RING[mod(i + doorShift, 8)];
    palaces[door] = { ...palaces[door], door: DOORS[home] };
  });
  GODS.forEach((god, k) => {
    const p = RING[mod(RING.indexOf(starTarget) + (yang ? k : -k), 8)];
    palaces[p].god = god;
  });
  palaces[5] = { lower: earth[5] };
  const qin = { palace: Object.keys(palaces).map(Number).find((p) => palaces[p].star === '天芮'), stem: earth[5] };

  const voidBranches = BRANCHES[(xunHead + 10) % 12] + BRANCHES[(xunHead + 11) % 12];
  const horseBranch = HORSE[pillars.hour[1]];
  return {
    input: { y, m, d, h, min, zone },
    pillars, term, dun: yang ? 'yang' : 'yin', yuan: ['upper', 'middle', 'lower'][yuan], ju,
    earth, xun: gz(xunHead), yi,
    dutyStar: STARS[dutyHome], dutyDoor: DOORS[dutyHome], dutyDoorName: DOOR_NAMES[dutyHome],
    dutyStarPalace: starTarget, dutyDoorPalace: doorTarget,
    palaces, qin,
    horse: { branch: horseBranch, palace: BRANCH_PALACE[horseBranch], isVoid: voidBranches.includes(horseBranch) },
    voidBranches, voidPalaces: [...new Set([...voidBranches].map((b) => BRANCH_PALACE[b]))],
  };
}

module.exports = { computeChart, STEMS, BRANCHES };
