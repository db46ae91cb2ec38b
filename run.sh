#!/usr/bin/env bash
# Starts the Zendesk Support stand-in (http://127.0.0.1:5081; accounts demo and second), the licence server stand-in
# (http://127.0.0.1:5083) and the store with the plugin (http://127.0.0.1:5080; the second store at http://localhost:5080).
set -euo pipefail
cd "$(dirname "$0")"
for project in stubs/Nop.Web stubs/Zendesk stubs/Licensing; do dotnet build "$project" -v q -nologo; done
dotnet run --project stubs/Zendesk --no-build --no-launch-profile --urls http://127.0.0.1:5081 --Zendesk:Accounts:0:Subdomain=demo \
    --Zendesk:Accounts:1:Subdomain=second --Zendesk:Accounts:1:AdminName="Second Admin" --Zendesk:Accounts:1:AdminEmail=admin@second.example \
    --Zendesk:Accounts:1:ApiToken=second-token --Zendesk:Accounts:1:ClientId=second-client --Zendesk:Accounts:1:ClientSecret=second-secret &
dotnet run --project stubs/Licensing --no-build --no-launch-profile --urls http://127.0.0.1:5083 &
trap 'kill $(jobs -p)' EXIT
dotnet run --project stubs/Nop.Web --no-build --no-launch-profile --urls http://127.0.0.1:5080 \
    --Zendesk:Address=http://127.0.0.1:5081 --Licensing:Address=http://127.0.0.1:5083 --Store:Url=http://127.0.0.1:5080/ \
    --Store:SecondUrl=http://localhost:5080/ "$@"
