const test = require('node:test');
const assert = require('node:assert/strict');
const page = require('../../src/AmortizationPro/wwwroot/amortization.js');

const cents = (rows, key) => rows.reduce((sum, row) => sum + Math.round(row[key] * 100), 0);

test('a 30-year loan at 6 % pays 599.55 a month and ends at 0.00', () => {
  const schedule = page.buildSchedule(100000, 6, 30);
  assert.equal(schedule.rows.length, 360);
  assert.equal(schedule.payment, 599.55);
  assert.equal(schedule.rows[0].interest, 500);
  assert.equal(cents(schedule.rows, 'principal'), 10000000);
  assert.equal(schedule.rows[359].balance, 0);
  assert.equal(Math.round(schedule.totalPaid * 100), 10000000 + Math.round(schedule.totalInterest * 100));
});

test('a 0 % loan splits the principal evenly and the last row takes the remainder', () => {
  const schedule = page.buildSchedule(1000, 0, 1);
  assert.equal(schedule.payment, 83.33);
  assert.equal(schedule.totalInterest, 0);
  assert.equal(schedule.rows[11].payment, 83.37);
  assert.equal(schedule.rows[11].balance, 0);
});

test('the CSV has a header and one line a row, two decimals, no thousands separators', () => {
  const lines = page.scheduleCsv(page.buildSchedule(12000, 12, 1)).split('\r\n');
  assert.equal(lines[0], 'Payment,Payment Amount,Principal,Interest,Balance');
  assert.equal(lines[1], '1,1066.19,946.19,120.00,11053.81');
  assert.equal(lines[12], '12,1066.14,1055.58,10.56,0.00');
  assert.equal(lines.length, 14);
});

test('after the trial an unregistered copy is limited to 1,000.00', () => {
  const spent = { registered: false, restrictedBefore: true };
  assert.match(page.principalRefusal(spent, 1000.01), /Register/);
  assert.equal(page.principalRefusal(spent, 1000), null);
  assert.equal(page.principalRefusal({ registered: false, restrictedBefore: false }, 50000), null);
  assert.equal(page.principalRefusal({ registered: true, restrictedBefore: true }, 50000), null);
});

test('the form refuses what is not a loan', () => {
  const check = (principal, annualRate, years) => page.parseLoan({ principal, annualRate, years }).error;
  assert.deepEqual(page.parseLoan({ principal: '5000', annualRate: '0', years: '2' }).loan, { principal: 5000, annualRate: 0, years: 2 });
  for (const bad of [['', '5', '1'], ['abc', '5', '1'], ['0', '5', '1'], ['100', '-1', '1'], ['100', '5', '1.5'], ['100', '5', '0']]) {
    assert.ok(check(...bad), bad.join(' '));
  }
});

test('a loan file fills the form only when it holds all three fields', () => {
  assert.deepEqual(page.readLoanFile('{"principal":2500,"annualRate":4.5,"years":3}').loan, { principal: 2500, annualRate: 4.5, years: 3 });
  assert.ok(page.readLoanFile('{"principal":2500,"years":3}').error);
  assert.ok(page.readLoanFile('[]').error);
});
