// Stand-in for the model service behind Codex (OpenAI's, which needs sign-in and internet).
// It gives no advice: for Platzpruefer's prompt it measures the named folder now and answers
// with the JSON object that ChatEngine.Parse reads; any other message gets a short text reply.
// PLATZPRUEFER_MODEL_PORT sets the port (default 18080), PLATZPRUEFER_MODEL_DELAY the seconds
// it waits before each answer.
const http = require('http');
const fs = require('fs');
const path = require('path');

const port = Number(process.env.PLATZPRUEFER_MODEL_PORT || 18080);
const delay = Number(process.env.PLATZPRUEFER_MODEL_DELAY || 0);
let count = 0;

// Bytes of all files below dir; links are not followed.
function measure(dir) {
  let bytes = 0;
  for (const e of fs.readdirSync(dir, { withFileTypes: true })) {
    const p = path.join(dir, e.name);
    if (e.isDirectory()) bytes += measure(p);
    else if (e.isFile()) bytes += fs.statSync(p).size;
  }
  return bytes;
}

function text(content) {
  if (typeof content === 'string') return content;
  return (content || []).map(c => c.text || '').join('');
}

function answer(message) {
  const m = /^Reine Speicherberatung fuer (.+)\. Antworte aus dem vorhandenen Aufgabenverlauf\./m.exec(message);
  if (!m) return `Stand-in-Modell: Nachricht erhalten: "${message.trim().slice(0, 200)}"`;
  const folder = m[1];
  if (!fs.existsSync(folder) || !fs.statSync(folder).isDirectory()) return `Der Ordner ${folder} existiert nicht; keine Angaben möglich.`;
  return JSON.stringify({
    TotalGb: measure(folder) / 1e9, SafeGb: null, MaybeGb: null, KeepGb: null,
    SafeProposal: '', MaybeProposal: '', KeepProposal: '',
    Caveats: 'Stand-in-Modell: Größe jetzt gemessen; keine Beratung, keine Vorschläge.'
  });
}

function send(res, type, body) {
  res.write(`event: ${type}\ndata: ${JSON.stringify({ type, ...body })}\n\n`);
}

http.createServer((req, res) => {
  let body = '';
  req.on('data', d => body += d);
  req.on('end', () => {
    if (req.method !== 'POST' || !req.url.endsWith('/responses')) { res.writeHead(404); res.end(); return; }
    const input = JSON.parse(body).input || [];
    const user = input.filter(i => i.role === 'user').pop();
    const reply = answer(user ? text(user.content) : '');
    const n = ++count, id = `resp_${n}`;
    setTimeout(() => {
      res.writeHead(200, { 'Content-Type': 'text/event-stream', 'Cache-Control': 'no-cache' });
      send(res, 'response.created', { response: { id } });
      send(res, 'response.output_item.done', { item: { type: 'message', role: 'assistant', id: `msg_${n}`, content: [{ type: 'output_text', text: reply }] } });
      send(res, 'response.completed', { response: { id, usage: { input_tokens: body.length, output_tokens: reply.length, total_tokens: body.length + reply.length } } });
      res.end();
    }, delay * 1000);
  });
}).listen(port, '127.0.0.1', () => console.log(`Stand-in model service on 127.0.0.1:${port}`));
