#!/usr/bin/env bash
# Builds the back end and starts it: a private MariaDB on 127.0.0.1:3306 (data in var/mysql, loaded from
# db/schema.sql and db/data.sql when new), Mono's FastCGI server on 127.0.0.1:9000, nginx on 127.0.0.1:8080 and
# the stand-ins of the outside services (stubs/Services) on 127.0.0.1:8090.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
export BACKEND_ROOT="$root"
var="$root/var"
mkdir -p "$var/run" "$var/log" "$var/cache" "$var/nginx" "$var/mail"
echo "<appSettings><add key=\"globalCacheDirectory\" value=\"$var/cache/\" /></appSettings>" > "$var/appSettings.config"

dotnet build Backend.csproj -nologo -v q
dotnet build stubs/Services/Services.csproj -nologo -v q -o "$var/services/bin"

# MariaDB
if [ ! -f "$var/run/mariadb.pid" ] || ! kill -0 "$(cat "$var/run/mariadb.pid")" 2>/dev/null; then
    new=0
    if [ ! -d "$var/mysql/mysql" ]; then
        mariadb-install-db --user="$(id -un)" --datadir="$var/mysql" --auth-root-authentication-method=normal >"$var/log/mariadb-install.log" 2>&1
        new=1
    fi
    mariadbd --no-defaults --user="$(id -un)" --datadir="$var/mysql" --socket="$var/run/mariadb.sock" \
        --pid-file="$var/run/mariadb.pid" --bind-address=127.0.0.1 --port=3306 \
        --log-error="$var/log/mariadb.log" >/dev/null 2>&1 &
    for i in $(seq 60); do
        mariadb-admin --socket="$var/run/mariadb.sock" -uroot ping >/dev/null 2>&1 && break
        sleep 0.5
    done
    if [ $new = 1 ]; then
        mariadb --socket="$var/run/mariadb.sock" -uroot < db/schema.sql
        mariadb --socket="$var/run/mariadb.sock" -uroot < db/data.sql
        mariadb --socket="$var/run/mariadb.sock" -uroot -e "CREATE USER 'landalin'@'127.0.0.1' IDENTIFIED BY 'landalin'; GRANT ALL ON LandaLin.* TO 'landalin'@'127.0.0.1';"
    fi
fi

# Mono's FastCGI server, running the site from src/
if [ ! -f "$var/run/fastcgi.pid" ] || ! kill -0 "$(cat "$var/run/fastcgi.pid")" 2>/dev/null; then
    LD_LIBRARY_PATH="$root/src/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
        fastcgi-mono-server4 /applications=/:"$root/src/" /socket=tcp:127.0.0.1:9000 \
        >"$var/log/fastcgi.log" 2>&1 &
    echo $! > "$var/run/fastcgi.pid"
fi

# The stand-ins of the services on other servers (project cache, reCAPTCHA, ...), stubs/Services
if [ ! -f "$var/run/services.pid" ] || ! kill -0 "$(cat "$var/run/services.pid")" 2>/dev/null; then
    dotnet "$var/services/bin/Services.dll" "$var/services" "$root/config/Pilot.xml" >"$var/log/services.log" 2>&1 &
    echo $! > "$var/run/services.pid"
fi

# nginx in front of it, serving the object store stand-in's buckets (var/s3) under /s3/, and the user images'
# bucket under /Server/Images/, where ViewImages shows them
cat > "$var/nginx/nginx.conf" <<CONF
user $(id -un);
worker_processes 1;
pid $var/run/nginx.pid;
error_log $var/log/nginx-error.log;
events { worker_connections 64; }
http {
    access_log $var/log/nginx-access.log;
    client_max_body_size 100m;
    client_body_temp_path $var/nginx/body;
    fastcgi_temp_path $var/nginx/fastcgi;
    proxy_temp_path $var/nginx/proxy;
    uwsgi_temp_path $var/nginx/uwsgi;
    scgi_temp_path $var/nginx/scgi;
    server {
        listen 127.0.0.1:8080;
        root $root/src;
        location /s3/ {
            alias $var/s3/;
        }
        location /Server/Images/ {
            alias $var/s3/vellevan-user-images/;
        }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_read_timeout 300;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF
if [ ! -f "$var/run/nginx.pid" ] || ! kill -0 "$(cat "$var/run/nginx.pid")" 2>/dev/null; then
    nginx -c "$var/nginx/nginx.conf" -p "$var/nginx"
fi

# Ready when the site answers (the first request compiles the pages)
for i in $(seq 120); do
    code=$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/Server/Tools/CreateGuid.aspx || true)
    [ "$code" = 200 ] && { echo "start: listening on http://127.0.0.1:8080/"; exit 0; }
    sleep 1
done
echo "start: the site did not answer; see var/log/" >&2
exit 1
