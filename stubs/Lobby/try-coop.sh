#!/usr/bin/env bash
# A try of co-op between two launchers' agents on this machine, with the stand-ins: builds the
# launcher and the lobby and server stand-ins, makes two temporary game folders (A hosts, B joins),
# each with its own MariaDB (this machine's, HOA_MARIADB_DIR=/usr), the stand-in schemas, a
# character and a stand-in world server, starts the lobby stand-in and two `ElvoBex --coop-agent`,
# then drives the agents' HTTP API as the game would and checks each step. Stops all it started.
set -euo pipefail
cd "$(dirname "$0")/../.."
M=/usr; SRV=$PWD/stubs/Server/bin/Debug/net10.0/ServerStandIns.dll; SQL=$PWD/stubs/Server/sql
for p in src/DalteNor/Launcher stubs/Lobby stubs/Server; do b=$(dotnet build "$p" -v q --nologo) || { echo "$b"; exit 1; }; done
T=$(mktemp -d); PIDS=()
trap 'set +e; kill "${PIDS[@]}" 2>/dev/null; wait; rm -rf "$T"' EXIT
trap 'exit 1' INT TERM
mkfifo "$T/idle"; exec 3<>"$T/idle"   # the world servers' console: open, never written to
export SOLMEZO_LOBBY_URL=http://127.0.0.1:47790 SOLMEZO_COOP_SKIP_UPNP=1 SOLMEZO_ROUTE_ADDRESS=127.0.0.1 HOA_MARIADB_DIR=$M

# Game folder $1: database on port $2, character $3 at level $4 on account PLAYER, world server on $5.
folder() {
  local X=$T/$1 Q="$M/bin/mariadb -h127.0.0.1 -P$2 -uroot -proot --skip-ssl"
  mkdir -p "$X/server/run" "$X/DalteNor"; touch "$X/WoW.exe"; echo "$2" > "$X/DalteNor/database-port.txt"
  cp -r src/DalteNor/Launcher/bin/Debug/net10.0 "$X/launcher"
  $M/bin/mariadb-install-db --no-defaults --datadir="$X/db" --user="$(id -un)" >/dev/null 2>&1
  $M/sbin/mariadbd --no-defaults --datadir="$X/db" --port="$2" --bind-address=127.0.0.1 --socket="$X/db.sock" --user="$(id -un)" \
    --skip-grant-tables >"$X/db.log" 2>&1 & PIDS+=($!)
  for _ in $(seq 50); do $Q -e 'select 1' >/dev/null 2>&1 && break; sleep 0.2; done
  $Q < "$SQL/create-databases.sql"
  $Q realmd < "$SQL/logon.sql"; $Q characters < "$SQL/characters.sql"; $Q mangos < "$SQL/world.sql"
  $Q realmd -e "INSERT INTO realmlist VALUES (1,'DalteNor','127.0.0.1',$5); INSERT INTO account (username) VALUES ('PLAYER')"
  $Q characters -e "INSERT INTO characters (guid, account, name, level) VALUES (1, 1, '$3', $4)"
  printf '%s = "127.0.0.1;%s;root;root;%s"\n' LoginDatabaseInfo "$2" realmd CharacterDatabaseInfo "$2" characters \
    WorldDatabaseInfo "$2" mangos > "$X/server/run/mangosd.conf"
  printf 'LogsDir = "%s"\nWorldServerPort = "%s"\n' "$X/server/logs" "$5" >> "$X/server/run/mangosd.conf"
  (cd "$X/server/run" && exec dotnet "$SRV" --as mangosd -c mangosd.conf <&3 >"$X/world.log" 2>&1) & PIDS+=($!)
}
folder A 47821 Aria 20 47831; folder B 47822 Bran 10 47832
dotnet stubs/Lobby/bin/Debug/net10.0/Lobby.dll >"$T/lobby.log" 2>&1 & PIDS+=($!)
SOLMEZO_COOP_PORT=47801 SOLMEZO_COOP_GATE_PORT=47811 "$T/A/launcher/ElvoBex" --coop-agent >"$T/A/agent.log" 2>&1 & PIDS+=($!)
SOLMEZO_COOP_PORT=47802 SOLMEZO_COOP_GATE_PORT=47812 "$T/B/launcher/ElvoBex" --coop-agent >"$T/B/agent.log" 2>&1 & PIDS+=($!)
A=http://127.0.0.1:47801; B=http://127.0.0.1:47802
QA="$M/bin/mariadb -h127.0.0.1 -P47821 -uroot -proot --skip-ssl -N characters"; QB=${QA/47821/47822}
TAB=$'\t'

# Step $1: runs the rest until its output matches $2 (up to 40 s), prints it; fails the try if it never does.
step() {
  local what=$1 want=$2 out=""; shift 2
  for _ in $(seq 40); do
    out=$("$@" 2>&1 || true); grep -q "$want" <<<"$out" && { printf '== %s: ok\n%s\n' "$what" "$out"; return; }; sleep 1
  done
  printf '== %s: FAILED (wanted %q), got:\n%s\n' "$what" "$want" "$out"; tail -n 5 "$T"/*.log "$T"/*/*.log; exit 1
}
get() { curl -s "$@"; }
post() { curl -s -X POST "$@"; }
bran() { $QA -e "select name, level, online from characters where name='Bran'"; }
home() { $QB -e "select name, level, online from characters where name='Bran'"; }
listed() { get "$B/lobbies" | grep -c "Evening run"; }

step "A's agent answers" "state${TAB}off" get "$A/host"
step "B's agent answers" "state${TAB}none" get "$B/join?who=me"
post "$A/host" -d 'name=Evening+run&host_name=Aria&host_class=Mage&password=moon&account=PLAYER' >/dev/null
step "A hosts" "state${TAB}hosting" get "$A/host"
step "B lists the lobby" "Evening run" get "$B/lobbies"
CODE=$(get "$A/host" | awk -F'\t' '$1=="game"{print $3}')
post "$B/ask?who=me" -d "code=$CODE&password=sun&name=Bran&class=Warrior&account=PLAYER" >/dev/null
step "wrong password refused" "state${TAB}error${TAB}Incorrect password" get "$B/join?who=me"
post "$B/ask?who=me" -d "code=$CODE&password=moon&name=Bran&class=Warrior&account=PLAYER" >/dev/null
step "right password: B waits" "state${TAB}waiting" get "$B/join?who=me"
step "A sees the request" "^request" get "$A/host"
post "$A/host/answer" -d "ask=$(get "$A/host" | awk -F'\t' '$1=="request"{print $2}')&accept=1" >/dev/null
step "A accepts, B is let in" "state${TAB}accepted" get "$B/join?who=me"
step "Bran imported on A" "Bran" bran
post "$B/join/done?who=me" >/dev/null
$QA -e "update characters set online=1 where name='Bran'"; sleep 2; $QA -e "update characters set level=12 where name='Bran'"
step "ledger: level 12 carried home while away" "Bran${TAB}12" home
$QA -e "update characters set level=13 where name='Bran'"
post "$B/join/leave?who=me" >/dev/null
step "B leaves and is home" "state${TAB}home" get "$B/join?who=me"
step "Bran home at level 13" "Bran${TAB}13" home
post "$A/host/stop" >/dev/null
step "A stops: the lobby is closed" "^0$" listed
echo "== co-op try passed"
