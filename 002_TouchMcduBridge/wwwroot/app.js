// The tablet's MCDU: picks a profile, draws its bezel, sends key frames on /ws and draws the screen frames.
// The screen area is "display": the bezel SVG holds its own element with the id "screen".
"use strict";
const $ = id => document.getElementById(id);
let ws, profiles = [], detail = null, fontSize = 16;

function choice() {
  return { profile: $("profile").value || "auto", unit: Number($("unit").value), source: $("source").value };
}

function send(message) {
  if (ws && ws.readyState === WebSocket.OPEN) ws.send(JSON.stringify(message));
}

function askScreen() {
  const c = choice();
  if (c.source) send({ t: "screen", unit: c.unit, source: c.source });
}

function fillProfiles(list) {
  const picked = $("profile").value;
  profiles = list;
  $("profile").innerHTML = '<option value="auto">Detect aircraft</option>' +
    list.map(p => `<option value="${p.id}"${p.enabled ? "" : " disabled"}>${p.name} (${p.pluginName}${p.enabled ? "" : ", " + p.license})</option>`).join("");
  $("profile").value = list.some(p => p.id === picked) || picked === "auto" ? picked : "auto";
}

async function loadProfile(id) {
  if (!id || id === "auto") return;
  const summary = profiles.find(p => p.id === id);
  $("source").innerHTML = summary.screenMethods.map(m => `<option>${m}</option>`).join("");
  detail = await (await fetch(`/api/profiles/${encodeURIComponent(id)}`)).json();
  $("bezel").innerHTML = await (await fetch(`/api/profiles/${encodeURIComponent(id)}/bezel.svg`)).text();
  document.documentElement.style.setProperty("--aspect", detail.width / detail.height);
  const s = detail.screen, box = $("display").style;
  box.left = 100 * s.x / detail.width + "%";
  box.top = 100 * s.y / detail.height + "%";
  box.width = 100 * s.width / detail.width + "%";
  box.height = 100 * s.height / detail.height + "%";
  resize();
  askScreen();
}

function resize() {
  const screen = $("display");
  fontSize = screen.clientHeight / 14 * 0.9;
  screen.style.fontSize = fontSize + "px";
}

function drawScreen(message) {
  if (message.unit !== choice().unit) return;
  const screen = $("display");
  if (message.status !== "reading") {
    screen.innerHTML = `<span class="status">${message.status.replace(/-/g, " ")}</span>`;
    return;
  }
  screen.innerHTML = message.glyphs.map(([row, col, ch, colour, large]) =>
    `<span class="${colour}${large ? "" : " small"}" style="grid-row:${row + 1};grid-column:${Math.floor(col) + 1}">${ch.replace(/[<&]/g, c => c === "<" ? "&lt;" : "&amp;")}</span>`).join("");
}

function applyLighting(l) {
  if (l.backlight != null) $("bezel").style.filter = `brightness(${0.6 + 0.6 * l.backlight})`;
}

function applyAnnunciators(a) {
  const lit = a.units[choice().unit] || [];
  document.querySelectorAll("#bezel [data-annunciator]").forEach(el => el.classList.toggle("lit", lit.includes(el.dataset.annunciator)));
}

function connect() {
  ws = new WebSocket(`${location.protocol === "https:" ? "wss" : "ws"}://${location.host}/ws`);
  ws.onopen = askScreen;
  ws.onclose = () => { $("state").textContent = "Bridge not reachable, retrying…"; setTimeout(connect, 2000); };
  ws.onmessage = async event => {
    if (typeof event.data !== "string") return;
    const m = JSON.parse(event.data);
    switch (m.t) {
      case "state":
        $("state").textContent = (m.sim === "connected" ? "MSFS connected" : "Waiting for MSFS") +
          (m.aircraft ? ` · ${m.aircraft.title}` : "") + ` · ${m.clients} client${m.clients === 1 ? "" : "s"}`;
        const first = profiles.length === 0;
        fillProfiles(m.profiles);
        const detected = m.aircraft && m.aircraft.profileId;
        if (first || ($("profile").value === "auto" && detected && (!detail || detail.id !== detected)))
          await loadProfile($("profile").value === "auto" ? detected : $("profile").value);
        break;
      // A release with nothing bound to it is no failure, so it isn't shown.
      case "keyResult": if (m.result !== "nothing-to-do") $("key").textContent = `${m.id} ${m.phase}: ${m.result}`; break;
      case "screen": drawScreen(m); break;
      case "lighting": applyLighting(m); break;
      case "annunciators": applyAnnunciators(m); break;
    }
  };
}

function keyOf(event) {
  const key = event.target.closest && event.target.closest("[data-key]");
  return key && key.dataset.key;
}

let held = null;
$("bezel").addEventListener("pointerdown", event => {
  const id = keyOf(event);
  if (!id) return;
  event.preventDefault();
  held = { id, ...choice() };
  $("key").textContent = ""; // Only a key that was not sent is answered; a new press clears the last answer.
  event.target.closest("[data-key]").classList.add("down");
  send({ t: "key", id, phase: "down", unit: held.unit, profile: held.profile });
});
addEventListener("pointerup", () => {
  if (!held) return;
  document.querySelectorAll("#bezel .key.down").forEach(k => k.classList.remove("down"));
  send({ t: "key", id: held.id, phase: "up", unit: held.unit, profile: held.profile });
  held = null;
});
$("profile").addEventListener("change", () => loadProfile($("profile").value));
$("unit").addEventListener("change", askScreen);
$("source").addEventListener("change", askScreen);
// Inside the PC's own window (WebView2) the window's settings come from and go to the window.
const host = window.chrome && window.chrome.webview;
if (host) {
  host.addEventListener("message", event => {
    const m = event.data;
    if (m.t !== "options") return;
    $("layer").value = m.options.layer;
    $("rememberPosition").checked = m.options.rememberPosition;
    $("pcKeyboard").checked = m.options.pcKeyboardInput;
    if (m.open && !$("window").open) $("window").showModal();
  });
  $("layer").addEventListener("change", () => host.postMessage({ t: "layer", layer: $("layer").value }));
  $("rememberPosition").addEventListener("change", () => host.postMessage({ t: "rememberPosition", on: $("rememberPosition").checked }));
  $("pcKeyboard").addEventListener("change", () => host.postMessage({ t: "pcKeyboard", on: $("pcKeyboard").checked }));
}
new ResizeObserver(resize).observe($("display"));
connect();
