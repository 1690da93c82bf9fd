-- Android provisioning store (SQLite): a separate database file, laid down before the feature is
-- enabled; AndroidProvisioning:DatabasePath names it. AndroidDeviceProvisioning opens it read-write
-- and never creates it. Create it with, for example:
--   python3 -c "import sqlite3,sys; sqlite3.connect(sys.argv[1]).executescript(open(sys.argv[2]).read())" \
--     /var/lib/oblaro/android-provisioning.db OblaRo.ProductEdge/schema/android-provisioning.sql
CREATE TABLE android_provisioning_schema(id INTEGER PRIMARY KEY, version INTEGER NOT NULL);
INSERT INTO android_provisioning_schema VALUES(1,1);
CREATE TABLE android_enrollments(enrollment_id TEXT PRIMARY KEY, device_id TEXT NOT NULL, organization_id TEXT NOT NULL,
  store_id TEXT NOT NULL, station_id INTEGER NOT NULL, certificate_sha256 TEXT NOT NULL, request_sha256 TEXT NOT NULL,
  state TEXT NOT NULL, expires_ms INTEGER NOT NULL, approved_by TEXT NOT NULL, protected_payload TEXT NOT NULL);
CREATE TABLE android_provisioning_events(operation_id TEXT, actor_id TEXT, component TEXT, outcome TEXT, occurred_ms INTEGER);
