"use strict";
// Runs src/index.html in jsdom behind a chrome.webview that answers each request as DesktopWindow
// would, from the vault data that a test sets.
const { test } = require("node:test");
const assert = require("node:assert/strict");
const fs = require("node:fs");
const path = require("node:path");
const { JSDOM } = require("jsdom");

const html = fs.readFileSync(path.join(__dirname, "..", "src", "index.html"), "utf8");
const ann = { id: "0123456789abcdef0123456789abcdef", name: "Ann Example" };
const bob = { id: "fedcba9876543210fedcba9876543210", name: "Bob Example" };
const pdf = { id: "a".repeat(32), clientId: ann.id, name: "lease.pdf", addedAt: "2026-03-02T10:00:00.0000000Z", content: "%PDF-1.7" };
const png = { id: "b".repeat(32), clientId: ann.id, name: "id.png", addedAt: "2026-03-01T10:00:00.0000000Z", content: "\x89PNG\r\n\x1a\n" };
const other = { id: "c".repeat(32), clientId: bob.id, name: "bob.jpg", addedAt: "2026-03-03T10:00:00.0000000Z", content: "\xff\xd8\xff\xe0" };
const workspace = clients => JSON.stringify({ clients });

async function load(vault) {
  const data = Object.assign({ states: { local: workspace([ann, bob]) }, recovered: {}, documents: [pdf, png, other], fail: {} }, vault);
  const requests = [], blobs = [];
  const info = doc => ({ id: doc.id, name: doc.name, addedAt: doc.addedAt, clientId: doc.clientId, size: doc.content.length });
  const owned = request => data.documents.find(doc => doc.id === request.doc && doc.clientId === request.client);
  let profile;
  const ops = {
    open: request => { profile = request.profile; return { state: data.states[profile] || null, recovered: !!data.recovered[profile] }; },
    save: request => { data.states[profile] = request.state; return null; },
    finish: () => { data.recovered[profile] = false; return null; },
    list: request => data.documents.filter(doc => doc.clientId === request.client).map(info),
    inventory: () => data.documents.map(info),
    import: request => { if (!data.chosen) return null; const doc = Object.assign({}, data.chosen, { clientId: request.client }); data.documents.push(doc); return info(doc); },
    read: request => Buffer.from(owned(request).content, "latin1").toString("base64"),
    export: () => null,
    delete: request => { data.documents.splice(data.documents.indexOf(owned(request)), 1); return null; },
  };
  const dom = new JSDOM(html, { runScripts: "dangerously", beforeParse(window) {
    const webview = new window.EventTarget();
    webview.postMessage = message => {
      const request = JSON.parse(JSON.stringify(message));
      requests.push(request);
      let answer;
      try {
        if (data.fail[request.op]) throw new Error(data.fail[request.op]);
        answer = { id: request.id, value: ops[request.op](request) };
      } catch (error) { answer = { id: request.id, error: error.message }; }
      queueMicrotask(() => webview.dispatchEvent(new window.MessageEvent("message", { data: window.JSON.parse(JSON.stringify(answer)) })));
    };
    window.chrome = { webview };
    window.URL.createObjectURL = blob => { blobs.push(blob); return "blob:" + blobs.length; };
    window.URL.revokeObjectURL = () => {};
  } });
  const page = { document: dom.window.document, window: dom.window, requests, blobs };
  await settle();
  return page;
}
const settle = () => new Promise(resolve => setImmediate(resolve));
const texts = (page, selector) => Array.from(page.document.querySelectorAll(selector), element => element.textContent);
const sent = (page, op) => page.requests.filter(request => request.op === op).map(({ id, ...request }) => request);
async function click(page, label, within = page.document) {
  const button = Array.from(within.querySelectorAll("button")).find(element => element.textContent === label);
  assert.ok(button, "no button " + label);
  button.click();
  await settle();
}
const row = (page, name) => Array.from(page.document.querySelectorAll("#documents tr")).find(element => element.cells[0].textContent === name);

test("opening local at start draws its clients and the storage line", async () => {
  const page = await load();
  assert.deepEqual(sent(page, "open"), [{ op: "open", profile: "local" }]);
  assert.deepEqual(texts(page, "#clients button"), ["Ann Example", "Bob Example"]);
  assert.equal(page.document.getElementById("storage").textContent, "3 of 100 documents, 20 B of 250 MiB");
  assert.equal(page.document.getElementById("notice").hidden, true);
});

test("choosing Demo opens demo and redraws its clients", async () => {
  const page = await load({ states: { local: workspace([ann]), demo: workspace([bob]) } });
  const profile = page.document.getElementById("profile");
  profile.value = "demo";
  profile.dispatchEvent(new page.window.Event("change"));
  await settle();
  assert.equal(sent(page, "open").at(-1).profile, "demo");
  assert.deepEqual(texts(page, "#clients button"), ["Bob Example"]);
});

test("adding a client saves the old clients with the new one", async () => {
  const page = await load({ states: {} });
  page.document.getElementById("name").value = "Cat Example";
  await click(page, "Add client");
  page.document.getElementById("name").value = "Dan Example";
  await click(page, "Add client");
  const [first, second] = sent(page, "save").map(request => JSON.parse(request.state).clients);
  assert.equal(first.length, 1);
  assert.equal(second[0].id, first[0].id);
  assert.deepEqual(second.map(client => client.name), ["Cat Example", "Dan Example"]);
  assert.match(second[1].id, /^[0-9a-f]{32}$/);
  assert.deepEqual(texts(page, "#clients button"), ["Cat Example", "Dan Example"]);
});

test("choosing a client lists its documents", async () => {
  const page = await load();
  await click(page, "Ann Example");
  assert.deepEqual(sent(page, "list"), [{ op: "list", client: ann.id }]);
  assert.deepEqual(texts(page, "#documents tr td:first-child"), ["lease.pdf", "id.png"]);
  assert.equal(row(page, "id.png").cells[2].textContent, "8 B");
  assert.equal(page.document.getElementById("client").textContent, "Ann Example");
});

test("Import… sends import for the chosen client and refreshes the list and storage", async () => {
  const page = await load({ chosen: { id: "d".repeat(32), name: "deed.pdf", addedAt: "2026-03-04T10:00:00.0000000Z", content: "%PDF-1.4" } });
  await click(page, "Bob Example");
  await click(page, "Import…");
  assert.equal(sent(page, "import")[0].client, bob.id);
  assert.deepEqual(texts(page, "#documents tr td:first-child"), ["bob.jpg", "deed.pdf"]);
  assert.match(page.document.getElementById("storage").textContent, /^4 of 100 documents/);
});

test("Open shows a PDF in an iframe and a PNG in an img", async () => {
  const page = await load();
  await click(page, "Ann Example");
  await click(page, "Open", row(page, "lease.pdf"));
  const frame = page.document.querySelector("#viewer iframe");
  assert.deepEqual(sent(page, "read"), [{ op: "read", client: ann.id, doc: pdf.id }]);
  assert.equal(frame.src, "blob:1");
  assert.equal(page.blobs[0].type, "application/pdf");
  assert.equal(page.blobs[0].size, pdf.content.length);
  await click(page, "Open", row(page, "id.png"));
  assert.equal(page.document.querySelector("#viewer iframe"), null);
  assert.equal(page.document.querySelector("#viewer img").src, "blob:2");
  assert.equal(page.blobs[1].type, "image/png");
  assert.equal(page.blobs[1].size, png.content.length);
});

test("Export… sends export with the document's name", async () => {
  const page = await load();
  await click(page, "Ann Example");
  await click(page, "Export…", row(page, "id.png"));
  assert.deepEqual(sent(page, "export"), [{ op: "export", client: ann.id, doc: png.id, name: "id.png" }]);
  assert.equal(page.document.getElementById("status").textContent, "");
});

test("Delete sends delete and refreshes the list and storage", async () => {
  const page = await load();
  await click(page, "Ann Example");
  await click(page, "Delete", row(page, "lease.pdf"));
  assert.deepEqual(sent(page, "delete"), [{ op: "delete", client: ann.id, doc: pdf.id }]);
  assert.deepEqual(texts(page, "#documents tr td:first-child"), ["id.png"]);
  assert.match(page.document.getElementById("storage").textContent, /^2 of 100 documents/);
});

test("a recovered open shows the notice, whose button sends finish and hides it", async () => {
  const page = await load({ recovered: { local: true } });
  const notice = page.document.getElementById("notice");
  assert.equal(notice.hidden, false);
  await click(page, "Keep the restored copy");
  assert.equal(sent(page, "finish").length, 1);
  assert.equal(notice.hidden, true);
});

test("an error answer shows its message and leaves the list as it was", async () => {
  const page = await load({ fail: { import: "Choose a PDF, PNG or JPEG with a matching file extension." } });
  await click(page, "Ann Example");
  await click(page, "Import…");
  assert.equal(page.document.getElementById("status").textContent, "Choose a PDF, PNG or JPEG with a matching file extension.");
  assert.deepEqual(texts(page, "#documents tr td:first-child"), ["lease.pdf", "id.png"]);
  assert.equal(sent(page, "list").length, 1);
});

test("a refused save leaves the client list unchanged", async () => {
  const page = await load({ fail: { save: "Invalid workspace size." } });
  page.document.getElementById("name").value = "Cat Example";
  await click(page, "Add client");
  assert.equal(sent(page, "save").length, 1);
  assert.equal(page.document.getElementById("status").textContent, "Invalid workspace size.");
  assert.deepEqual(texts(page, "#clients button"), ["Ann Example", "Bob Example"]);
});
