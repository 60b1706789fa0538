#!/bin/sh
# Stand-in for the configuration server: serves the folder built by build.py on 127.0.0.1:8000
# (settings: [Repository] Url=http://127.0.0.1:8000/).
# Usage: sh stubs/configdb/serve.sh [OUT]     (OUT default stubs/configdb/out)
exec python3 -m http.server 8000 --bind 127.0.0.1 --directory "${1:-$(dirname "$0")/out}"
