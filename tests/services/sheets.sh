# Sourced by .ci/run (set -euo pipefail, as root). Starts the Sheets stand-in (stubs/MeasureApi.StandIn)
# on 127.0.0.1:5302 with a fresh SheetsRoot holding the spreadsheets LocalFileAndSheetsTests read,
# and exports its address and token. The stand-in's cloud routes need Azurite; the Sheets routes do not.
SHEETS_PORT=5302
SHEETS_TOKEN=test-token
SHEETS_PIDFILE=/tmp/measureapi-sheets-standin.pid
SHEETS_DIR=$(mktemp -d /tmp/measureapi-sheets.XXXXXX)

# A stand-in left by an earlier run of this script holds the port: stop it (by its recorded id).
if [ -f "$SHEETS_PIDFILE" ]; then
    kill "$(cat "$SHEETS_PIDFILE")" 2>/dev/null || true
    rm -f "$SHEETS_PIDFILE"
    sleep 1
fi

# Spreadsheet SPREAD1, tab Vendas: ISO dates are served as DATE cells (serial numbers when unformatted).
mkdir -p "$SHEETS_DIR/sheets/SPREAD1"
cat > "$SHEETS_DIR/sheets/SPREAD1/Vendas.csv" <<'EOF'
data,produto,valor
2024-01-05,A,10.5
2024-02-06,B,20
2024-03-06,C,5
EOF
# Tab O'Brien: the same rows, under a name with a quote.
cp "$SHEETS_DIR/sheets/SPREAD1/Vendas.csv" "$SHEETS_DIR/sheets/SPREAD1/O'Brien.csv"
# Tab Lacuna: the same rows under a blank first row, which the API returns as an empty row.
{ echo "data,produto,valor"; echo ",,"; tail -n +2 "$SHEETS_DIR/sheets/SPREAD1/Vendas.csv"; } > "$SHEETS_DIR/sheets/SPREAD1/Lacuna.csv"

# Built in Release into its own folder, so the solution's Debug build does not touch the running copy.
dotnet build stubs/MeasureApi.StandIn -c Release -o "$SHEETS_DIR/bin" -nologo -v q >/dev/null
nohup dotnet "$SHEETS_DIR/bin/MeasureApi.StandIn.dll" --urls "http://127.0.0.1:$SHEETS_PORT" \
    --StandIn:SheetsRoot="$SHEETS_DIR/sheets" --StandIn:SheetsToken="$SHEETS_TOKEN" \
    >"$SHEETS_DIR/standin.log" 2>&1 &
echo $! > "$SHEETS_PIDFILE"

for i in $(seq 60); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$SHEETS_PORT") 2>/dev/null; then break; fi
    sleep 0.5
done
(exec 3<>"/dev/tcp/127.0.0.1/$SHEETS_PORT") 2>/dev/null || { cat "$SHEETS_DIR/standin.log"; false; }

export MEASURE_TEST_SHEETS_URI="http://127.0.0.1:$SHEETS_PORT/"
export MEASURE_TEST_SHEETS_TOKEN="$SHEETS_TOKEN"
export GOOGLE_SHEETS_BASE_URI="$MEASURE_TEST_SHEETS_URI"
