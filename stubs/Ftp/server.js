// Stand-in for the users' FTP server: ftp-srv serving a folder on 127.0.0.1, listing in the IIS (MS-DOS)
// style that the site parses, and sending nothing for an empty folder, as IIS does. Any login is taken.
// Usage: node server.js <port> <folder>
const FtpSrv = require('ftp-srv');
const [port, root] = process.argv.slice(2);
const two = (n) => String(n).padStart(2, '0');

const server = new FtpSrv({
  url: `ftp://127.0.0.1:${port}`,
  pasv_url: '127.0.0.1',
  pasv_min: Number(port) + 1,
  pasv_max: Number(port) + 50,
  file_format: (stat) => {
    const t = new Date(stat.mtime);
    const date = `${two(t.getMonth() + 1)}-${two(t.getDate())}-${two(t.getFullYear() % 100)}  ${two(t.getHours() % 12 || 12)}:${two(t.getMinutes())}${t.getHours() < 12 ? 'AM' : 'PM'}`;
    return `${date} ${stat.isDirectory() ? '      <DIR>         ' : String(stat.size).padStart(20)} ${stat.name}`;
  }
});

server.on('login', ({ connection }, resolve) => {
  const reply = connection.reply.bind(connection);
  connection.reply = (options, ...letters) => (options && options.useEmptyMessage ? Promise.resolve() : reply(options, ...letters));
  resolve({ root });
});

server.listen();
