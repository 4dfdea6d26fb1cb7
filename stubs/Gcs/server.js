// Stand-in for Google Cloud Storage's JSON API, as far as the site's uploads go: resumable uploads on
// 127.0.0.1, each object stored as <folder>/<bucket>/<name>. Usage: node server.js <port> <folder>
const fs = require('fs');
const http = require('http');
const path = require('path');
const zlib = require('zlib');
const [port, root] = process.argv.slice(2);
const uploads = new Map();
let next = 0;

http.createServer((req, res) => {
  const chunks = [];
  req.on('data', (chunk) => chunks.push(chunk));
  req.on('end', () => {
    let body = Buffer.concat(chunks);
    const url = new URL(req.url, `http://${req.headers.host}`);
    const start = url.pathname.match(/^\/upload\/storage\/v1\/b\/([^/]+)\/o$/);
    if (req.method === 'POST' && start && url.searchParams.get('uploadType') === 'resumable') {
      if (req.headers['content-encoding'] === 'gzip') body = zlib.gunzipSync(body);
      const id = String(++next);
      const { name } = JSON.parse(body);
      const file = path.join(root, start[1], name);
      fs.mkdirSync(path.dirname(file), { recursive: true });
      fs.writeFileSync(file, '');
      uploads.set(id, { bucket: start[1], name, file });
      res.writeHead(200, { Location: `${url.origin}${url.pathname}?uploadType=resumable&upload_id=${id}` });
      return res.end();
    }
    const upload = uploads.get(url.searchParams.get('upload_id'));
    if (req.method !== 'PUT' || !upload) {
      res.writeHead(404);
      return res.end();
    }
    fs.appendFileSync(upload.file, body);
    const size = fs.statSync(upload.file).size;
    const total = (req.headers['content-range'] || '').split('/')[1];
    if (total === '*' || Number(total) > size) {
      res.writeHead(308, size ? { Range: `bytes=0-${size - 1}` } : {});
      return res.end();
    }
    uploads.delete(url.searchParams.get('upload_id'));
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ kind: 'storage#object', bucket: upload.bucket, name: upload.name, size: String(size) }));
  });
}).listen(Number(port), '127.0.0.1');
