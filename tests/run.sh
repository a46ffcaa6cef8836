#!/bin/sh
# Builds the updater, then runs each of its jobs under mono against a zip served on 127.0.0.1.
cd "$(dirname "$0")/.." && dotnet build src -v q -nologo >/dev/null || exit 1
T=$(mktemp -d) && chmod 755 $T && cp src/bin/Debug/net48/Updater.exe $T/ && export TMPDIR=$T/tmp
mkdir -p $T/tmp $T/web/new/sub $T/app && cd $T
echo new > web/new/data.txt && echo extra > web/new/sub/more.txt
(cd web/new && python3 -m zipfile -c ../update.zip data.txt sub)
python3 -m http.server 0 --bind 127.0.0.1 -d web >server.log 2>&1 & SERVER=$!
trap 'kill $SERVER; rm -rf $T' EXIT
until PORT=$(grep -o 'port [0-9]*' server.log | cut -d' ' -f2) && [ "$PORT" ]; do sleep 0.2; done
printf '#!/bin/sh\ntouch "%s/restarted"\n' $T/app > app/app.sh && chmod +x app/app.sh && echo old > app/data.txt
pass=0 fail=0
check() { if [ "$2" = 0 ]; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $1"; fi; }

mono Updater.exe http://127.0.0.1:$PORT/update.zip $T/app/app.sh 2.0.1 >out.txt & sleep 1
[ "$(cat app/data.txt)" = old ]; check "wait before extracting" $?; wait $!; sleep 1
[ "$(cat app/data.txt)" = new ] && [ -f app/sub/more.txt ] && [ "$(cat app/run_admin_after_update.flag)" = 1 ] \
  && [ -f app/restarted ] && grep -q '2\.0\.1$' out.txt && [ -z "$(ls tmp)" ]; check update $?

mono Updater.exe a b | grep -q 'Cú pháp: Updater.exe <downloadUrl> <oldAppPath> <newVersion>'; check usage $?

rm app/run_admin_after_update.flag
setpriv --reuid=65534 --regid=65534 --clear-groups mono Updater.exe http://127.0.0.1:$PORT/update.zip $T/app/app.sh 2.0.2 \
  | grep -q 'Administrator, dừng' && [ ! -e app/run_admin_after_update.flag ]; check refusal $?

mono Updater.exe http://127.0.0.1:$PORT/missing.zip $T/app/app.sh 2.0.3 | grep -q 'Lỗi cập nhật: .*404' \
  && grep -q 404 app/update_error.log; check failure $?

echo "$pass passed, $fail failed"; [ $fail = 0 ]
