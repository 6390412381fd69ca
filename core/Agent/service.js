// The Apps2Samsung Debug agent's web service: on port 8078 it lists the install staging folder and
// deletes files from it, for `apps2samsung-cli leftovers`. The version is filled in from config.xml
// when the package is built.
var http = require('http');
var fs = require('fs');

var STAGING = '/home/owner/share/tmp/sdk_tools/tmp/';
var VERSION = '{{version}}';
var server = null;

// The same rule as the CLI's: a package is a .wgt or .tpk file.
function isPackage(name) {
    return /\.(wgt|tpk)$/i.test(name);
}

// The folder's files; a folder that is not there yet is empty, not an error.
function list() {
    var files = [], errors = [], names = [];
    try { names = fs.readdirSync(STAGING).sort(); }
    catch (e) { if (e.code !== 'ENOENT') errors.push(STAGING + ': ' + e.message); }
    names.forEach(function (name) {
        try {
            var stat = fs.statSync(STAGING + name);
            if (stat.isFile()) files.push({ name: name, path: STAGING + name, size: stat.size, modified: stat.mtime.toISOString() });
        } catch (e) { errors.push(name + ': ' + e.message); }
    });
    return { files: files, errors: errors };
}

// Only a file directly in the staging folder may be deleted.
function inStaging(path) {
    var name = typeof path === 'string' && path.indexOf(STAGING) === 0 ? path.substring(STAGING.length) : '';
    return name !== '' && name.indexOf('/') < 0 && name !== '.' && name !== '..';
}

function answer(response, status, body) {
    var text = JSON.stringify(body);
    response.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Content-Length': Buffer.byteLength(text) });
    response.end(text);
}

function route(request, body, response) {
    var path = request.url.split('?')[0];
    if (request.method === 'GET' && path === '/version') return answer(response, 200, { version: VERSION });
    if (request.method === 'GET' && path === '/staging') return answer(response, 200, list());
    if (request.method === 'POST' && path === '/staging/delete') {
        var target = null;
        try { target = JSON.parse(body).path; } catch (e) { }
        if (!inStaging(target)) return answer(response, 400, { error: 'not a file in ' + STAGING });
        try { fs.unlinkSync(target); } catch (e) { return answer(response, 500, { error: e.message }); }
        return answer(response, 200, { deleted: target });
    }
    if (request.method === 'POST' && path === '/staging/clear') {
        var deleted = [], failed = [];
        list().files.forEach(function (file) {
            if (!isPackage(file.name)) return;
            try { fs.unlinkSync(file.path); deleted.push(file); }
            catch (e) { failed.push(file.name + ': ' + e.message); }
        });
        return answer(response, 200, { deleted: deleted, failed: failed });
    }
    if (request.method === 'POST' && path === '/quit') {
        answer(response, 200, { ok: true });
        // After the answer has gone out.
        return setTimeout(function () { tizen.application.getCurrentApplication().exit(); }, 200);
    }
    answer(response, 404, { error: 'no such route' });
}

module.exports.onStart = function () {
    server = http.createServer(function (request, response) {
        var body = '';
        request.on('data', function (chunk) { body += chunk; });
        request.on('end', function () { route(request, body, response); });
    });
    server.listen(8078);
};

module.exports.onExit = function () {
    if (server) server.close();
};
