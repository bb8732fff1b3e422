#!/usr/bin/env bash
# Starts PostgreSQL and the two stand-ins (stubs/), then runs the tests (`test`, the default)
# or the program on http://localhost:5000 (`start`).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v pg_ctlcluster >/dev/null; then apt-get update && apt-get install -y postgresql; fi
fc-list 2>/dev/null | grep -qi dejavu || { apt-get update && apt-get install -y fonts-dejavu-core; }
pg_lsclusters -h | grep -q . || pg_createcluster 15 main
pg_ctlcluster "$(pg_lsclusters -h | awk 'NR==1{print $1}')" main start 2>/dev/null || true
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\"" >/dev/null
python3 stubs/sendgrid.py & python3 stubs/gcs.py &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
case "${1:-test}" in
  start) dotnet run --project src --urls http://localhost:5000 ;;
  *) dotnet test TallaNo.slnx ;;
esac
