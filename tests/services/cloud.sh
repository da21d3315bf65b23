# Cloud API stand-in + Azurite for the send / last-published / webhook / blob tests.
# Sourced by .ci/run (set -euo pipefail, as root). Exports:
#   MEASURE_TEST_CLOUD_URL    base URL of the cloud stand-in (stubs/MeasureApi.StandIn)
#   MEASURE_TEST_CLOUD_TOKEN  bearer token the stand-in accepts
#   MEASURE_TEST_AZURITE_CN   connection string of the Azurite blob service
_cloud_root="$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)"
_azurite_dir="${MEASURE_AZURITE_DIR:-/opt/measure-azurite}"
_azurite_bin="$_azurite_dir/node_modules/.bin/azurite-blob"
_cloud_tmp="$(mktemp -d /tmp/measure-cloud.XXXXXX)"

if [ ! -x "$_azurite_bin" ]; then
    mkdir -p "$_azurite_dir"
    (cd "$_azurite_dir" && npm install --silent --no-audit --no-fund azurite@3.37.0 >/dev/null)
fi

_cloud_wait() { # url what
    for _ in $(seq 1 120); do
        if node -e 'require("http").get(process.argv[1], () => process.exit(0)).on("error", () => process.exit(1))' "$1"; then return 0; fi
        sleep 0.5
    done
    echo "$2 did not answer at $1" >&2
    return 1
}

# A previous run's servers (same script, same ports) are stopped by their recorded pids.
for _pidfile in /tmp/measure-cloud-azurite.pid /tmp/measure-cloud-standin.pid; do
    if [ -f "$_pidfile" ]; then kill -9 "$(cat "$_pidfile")" 2>/dev/null || true; rm -f "$_pidfile"; fi
done

"$_azurite_bin" --blobHost 127.0.0.1 --blobPort 10000 --skipApiVersionCheck \
    --location "$_cloud_tmp/azurite" --silent >"$_cloud_tmp/azurite.log" 2>&1 &
echo $! >/tmp/measure-cloud-azurite.pid
_cloud_wait http://127.0.0.1:10000/devstoreaccount1 Azurite

dotnet build "$_cloud_root/stubs/MeasureApi.StandIn" -v q -nologo -o "$_cloud_tmp/standin" >"$_cloud_tmp/standin-build.log" 2>&1 \
    || { cat "$_cloud_tmp/standin-build.log" >&2; return 1; }
MEASURE_TEST_CLOUD_TOKEN="${MEASURE_TEST_CLOUD_TOKEN:-t0k}"
dotnet "$_cloud_tmp/standin/MeasureApi.StandIn.dll" \
    --urls http://127.0.0.1:5300 --StandIn:Token="$MEASURE_TEST_CLOUD_TOKEN" \
    >"$_cloud_tmp/standin.log" 2>&1 &
echo $! >/tmp/measure-cloud-standin.pid
_cloud_wait http://127.0.0.1:5300/stand-in/calls "Cloud stand-in"

export MEASURE_TEST_CLOUD_URL=http://127.0.0.1:5300
export MEASURE_TEST_CLOUD_TOKEN
export MEASURE_TEST_AZURITE_CN="DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;"
echo "cloud: Azurite on 127.0.0.1:10000, stand-in on $MEASURE_TEST_CLOUD_URL (logs in $_cloud_tmp)"
