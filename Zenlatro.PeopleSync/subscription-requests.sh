#!/bin/bash
# Sample input of the console's /AddSubscription (config.subscription.json), as the portal leaves it on Azurite: the
# Subscriptions table's environment (EC) and domain (DC) rows of zenlatro.example's "console" environment, at the
# Resource Manager stand-in's sample resources (stubs/EntraGraph/entra-data.json; the EC row's Key Vault secret is its
# "peoplesync-console"), and two site requests on the emptied "subscriptions" queue: a new intranet site, and one for a DNS name
# with no domain rows. An argument gives the intranet request another stage: 120 (App Insights) or 101 (remove). It writes
# with an account SAS of Azurite's well-known development key.
set -e
SAS='sv=2020-08-04&ss=qt&srt=sco&sp=rwdlacup&se=2099-12-31T00%3A00%3A00Z&spr=http&sig=N8qv4XV8UIx18bppl61e3IJ5qornQMSFxwGCtgBNkTc%3D'
TABLE=http://127.0.0.1:10002/devstoreaccount1
QUEUE=http://127.0.0.1:10001/devstoreaccount1
ENTRA=${ENTRA:-https://127.0.0.1:5443}
row() { curl -sf -X PUT "$TABLE/Subscriptions(PartitionKey='zenlatro.example',RowKey='$1')?$SAS" -H 'Content-Type: application/json' -d "$2" >/dev/null; }
request() { curl -sf -X POST "$QUEUE/subscriptions/messages?$SAS" -d "<QueueMessage><MessageText>$1</MessageText></QueueMessage>" >/dev/null; }

curl -s -X POST "$TABLE/Tables?$SAS" -H 'Content-Type: application/json' -d '{"TableName":"Subscriptions"}' >/dev/null
curl -s -X PUT "$QUEUE/subscriptions?$SAS" >/dev/null
curl -sf -X DELETE "$QUEUE/subscriptions/messages?$SAS" >/dev/null
row zenlatro.example-console '{"Type": "EC", "DnsName": "zenlatro.example", "Environment": "console", "KeyVault": "'$ENTRA'/secrets/peoplesync-console",
  "ContainerName": "peoplesync", "PeopleDataEntityPrefix": "akcon", "SearchIndexPrefix": "akcon", "ConfigurePeopleSync": true, "Disabled": false}'
row zenlatro.example:app-portal.azurewebsites.net:app-portal '{"Type": "DC", "DnsName": "zenlatro.example", "Environment": "console",
  "TenantId": "11111111-2222-3333-4444-555555555555", "ClientId": "00000000-0000-0000-0000-000000000001", "ClientSecret": "entra-standin-secret",
  "SubscriptionId": "5ub00000-0000-0000-0000-000000000001", "ZoneSubscriptionId": "d0e50000-0000-4000-8000-000000000001",
  "ZoneResourceGroup": "rg-dns", "ZoneName": "zenlatro.example", "AppResourceGroup": "rg-web", "AppName": "app-portal",
  "SSLThumbPrint": "0123456789ABCDEF0123456789ABCDEF01234567", "ConfiguredInWebApps": true,
  "FrontDoorName": "fd-portal", "FrontDoorResourceGroup": "rg-frontdoor", "FrontDoorCustomDomain": "ep-appmanager.z01.azurefd.net",
  "FrontDoorRoutingRule": "route-appmanager", "AppManagerFrontDoorEndpoint": "ep-appmanager", "FrontDoorSecurityPolicy": "waf-portal",
  "Location": "westeurope", "AppInsightResourceGroup": "rg-web"}'
request '{"Type": "AppManager", "PartitionKey": "zenlatro.example", "RowKey": "intranet.zenlatro.example:console", "DnsName": "zenlatro.example",
  "Environment": "console", "DnsPrefix": "intranet", "SiteName": "intranet.zenlatro.example", "TenantId": "contoso", "Mode": "AAD",
  "SharepointUri": "https://contoso.sharepoint.com", "Email": "owner@contoso.example", "RequestStatus": '${1:-0}'}'
request '{"Type": "AppManager", "PartitionKey": "nowhere.example", "RowKey": "intranet.nowhere.example:console", "DnsName": "nowhere.example",
  "Environment": "console", "DnsPrefix": "intranet", "SiteName": "intranet.nowhere.example", "TenantId": "contoso",
  "Email": "owner@contoso.example", "RequestStatus": 0}'
