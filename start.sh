#!/usr/bin/env bash
# Serves the site on http://127.0.0.1:$PORT/ (default 8080) through nginx and fastcgi-mono-server4.
# First lays out a fresh install dir of the PVR backend stand-in in $RUN_DIR/gbpvr (RUN_DIR defaults
# to ./run): config.xml, gbpvr.mdb and zapdb.mdb with sample data, sample recordings and media, and
# the registry value that points the site at it; then starts the recording service stand-in on
# port PORT+1 and fastcgi-mono-server4 on PORT+2. Ctrl-C, or a TERM to this script, stops them all.
# Build first (see README).
set -eu
top=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8080}
mkdir -p "${RUN_DIR:-$top/run}"
run=$(cd "${RUN_DIR:-$top/run}" && pwd)
dir=$run/gbpvr
rm -rf "$dir" "$run/registry" "$run/tmp"
mkdir -p "$dir/Recordings" "$dir/LiveTV" "$dir/Video/Movies" "$dir/Video/Clips/Holiday" "$dir/Music/Quiet Hours" \
	"$dir/Music/Road Songs" "$dir/media/ChannelLogos" "$run/tmp" "$run/registry/LocalMachine/software/solridor"

sed -e "s#@DIR@#$dir#g" -e "s#@RPORT@#$((port + 1))#g" "$top/stubs/install/config.xml" > "$dir/config.xml"
sed "s#@DIR@#$dir#g" "$top/stubs/install/gbpvr.sql" | sqlite3 "$dir/gbpvr.mdb"
(cd "$dir" && sqlite3 zapdb.mdb < "$top/stubs/install/zapdb.sql")

sample() { head -c "$2" /dev/urandom > "$1"; }
sqlite3 "$dir/gbpvr.mdb" "select filename from RECORDING_SCHEDULE where status in (1, 2)" | while read -r file; do sample "$file" 300000; done
sample "$dir/LiveTV/live1.mpg" 200000
sample "$dir/Video/Movies/The Long Road.avi" 250000
sample "$dir/Video/Movies/Night Train.mp4" 150000
sample "$dir/Video/Clips/Holiday/Beach.mpg" 50000
for track in "01 Morning" "02 Low Tide" "03 Lanterns"; do sample "$dir/Music/Quiet Hours/$track.mp3" 40000; done
sample "$dir/Music/Road Songs/01 Open Road.ogg" 30000
echo "Track notes" > "$dir/Music/Quiet Hours/notes.txt"
cp "$top/stubs/install/cover.png" "$dir/Music/Quiet Hours/cover.png"
cp "$top/stubs/install/cover.png" "$dir/media/ChannelLogos/Cinema Seven.png"

printf '<values><value name="GBPVR InstallDir" type="string">%s/</value></values>\n' "$dir" \
	> "$run/registry/LocalMachine/software/solridor/values.xml"
export MONO_REGISTRY_PATH=$run/registry TMPDIR=$run/tmp

cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
worker_processes 1;
events {}
http {
	access_log off;
	client_body_temp_path $run/tmp/body;
	fastcgi_temp_path $run/tmp/fastcgi;
	proxy_temp_path $run/tmp/proxy;
	uwsgi_temp_path $run/tmp/uwsgi;
	scgi_temp_path $run/tmp/scgi;
	server {
		listen 127.0.0.1:$port;
		root $top/src;
		rewrite ^/$ /index.aspx;
		location / {
			fastcgi_split_path_info ^(.+?\.(?:ashx|aspx))(/.*)$;
			include /etc/nginx/fastcgi_params;
			fastcgi_param HTTP_HOST \$http_host;
			fastcgi_param PATH_INFO \$fastcgi_path_info;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_pass 127.0.0.1:$((port + 2));
		}
	}
}
CONF

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
trap 'exit 0' INT TERM
mono "$top/stubs/RecordingService/bin/RecordingService.exe" $((port + 1)) "$dir/gbpvr.mdb" & pids+=($!)
fastcgi-mono-server4 "/applications=/:$top/src" "/socket=tcp:127.0.0.1:$((port + 2))" > "$run/fastcgi.log" 2>&1 & pids+=($!)
nginx -c "$run/nginx.conf" & pids+=($!)
echo "Serving http://127.0.0.1:$port/ (install dir $dir)"
wait
