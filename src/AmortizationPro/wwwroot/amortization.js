// The page's rules as plain functions: index.html calls them and node's tests load them.
var TRIAL_PRINCIPAL_LIMIT = 1000;

// Reads the form's text into a loan, or the message that tells what is wrong with it.
function parseLoan(fields) {
  var loan = {}, names = { principal: 'Loan amount', annualRate: 'Annual interest rate', years: 'Term in years' };
  for (var key in names) {
    var text = String(fields[key] == null ? '' : fields[key]).trim();
    loan[key] = Number(text);
    if (text === '' || !isFinite(loan[key])) return { error: names[key] + ' must be a number.' };
  }
  if (loan.principal <= 0) return { error: 'Loan amount must be above 0.' };
  if (loan.annualRate < 0) return { error: 'Annual interest rate cannot be negative.' };
  if (loan.years <= 0 || loan.years % 1 !== 0) return { error: 'Term in years must be a whole number above 0.' };
  return { loan: loan };
}

// Monthly payments, computed in cents so that rounding happens once a row; the last row pays what
// remains, so the balance ends at 0.00.
function buildSchedule(principal, annualRate, years) {
  var r = annualRate / 1200, n = years * 12, borrowed = Math.round(principal * 100), balance = borrowed;
  var payment = Math.round(r === 0 ? balance / n : balance * r / (1 - Math.pow(1 + r, -n)));
  var rows = [], totalInterest = 0;
  for (var number = 1; number <= n; number++) {
    var interest = Math.round(balance * r);
    var part = number === n ? balance : Math.min(payment - interest, balance);
    balance -= part;
    totalInterest += interest;
    rows.push({ number: number, payment: (part + interest) / 100, principal: part / 100, interest: interest / 100, balance: balance / 100 });
  }
  return { payment: payment / 100, rows: rows, totalPaid: (borrowed + totalInterest) / 100, totalInterest: totalInterest / 100 };
}

function scheduleCsv(schedule) {
  var lines = ['Payment,Payment Amount,Principal,Interest,Balance'];
  schedule.rows.forEach(function (row) {
    lines.push([row.number, row.payment.toFixed(2), row.principal.toFixed(2), row.interest.toFixed(2), row.balance.toFixed(2)].join(','));
  });
  return lines.join('\r\n') + '\r\n';
}

// Once an unregistered copy has spent its trial, only principals up to the limit are drawn.
function principalRefusal(reply, principal) {
  if (reply.registered || !reply.restrictedBefore || principal <= TRIAL_PRINCIPAL_LIMIT) return null;
  return 'The trial is spent, so the loan amount is limited to 1,000.00. Register to lift the limit.';
}

function readLoanFile(content) {
  var loan;
  try { loan = JSON.parse(content); } catch (e) { loan = null; }
  if (!loan || ['principal', 'annualRate', 'years'].some(function (key) { return typeof loan[key] !== 'number'; })) {
    return { error: 'This file does not hold a loan amount, rate and term.' };
  }
  return { loan: { principal: loan.principal, annualRate: loan.annualRate, years: loan.years } };
}

if (typeof module !== 'undefined') module.exports = { TRIAL_PRINCIPAL_LIMIT, parseLoan, buildSchedule, scheduleCsv, principalRefusal, readLoanFile };
