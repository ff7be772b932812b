#!/bin/bash
# Builds the site and serves it at http://127.0.0.1:8080/ until stopped (Ctrl-C):
# the SQL Server stand-in (stubs/sqlserver.py) on 127.0.0.1:1433, serving DATA_DIR/<database>.db
# (default data/) with the login sa / $SQL_PASSWORD (default secret), fastcgi-mono-server4 on
# 127.0.0.1:9000 and nginx.
set -e
cd "$(dirname "$0")"
root=$PWD
web=$root/博客实例
data=${DATA_DIR:-$root/data}
dotnet build "$web/博客实例.csproj" -nologo -v q
mkdir -p run/tmp "$data"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
python3 stubs/sqlserver.py --data "$data" --user sa --password "${SQL_PASSWORD:-secret}" &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$web" /socket=tcp:127.0.0.1:9000 &
pids+=($!)
nginx -p "$root/run" -c "$root/nginx.conf" -e error.log &
pids+=($!)
echo "serving http://127.0.0.1:8080/_Default.aspx"
wait
