-- The sync engine's own tables: the desktop apps' error reports, the app releases the cloud
-- publishes, and the student pull's cursors.

CREATE TABLE error_reports (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid REFERENCES tenants(id) ON DELETE CASCADE,
    campus_id uuid,
    platform text NOT NULL,
    exception text NOT NULL,
    message text NOT NULL,
    location text,
    stack text,
    app_version text NOT NULL,
    details jsonb NOT NULL DEFAULT '{}'::jsonb,
    created_at timestamptz NOT NULL DEFAULT now(),
    forwarded_at timestamptz
);
CREATE INDEX error_reports_unforwarded ON error_reports (tenant_id, created_at) WHERE forwarded_at IS NULL;
ALTER TABLE error_reports ENABLE ROW LEVEL SECURITY;
CREATE POLICY tenant_isolation ON error_reports
    USING (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid)
    WITH CHECK (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid);
GRANT SELECT, INSERT, UPDATE, DELETE ON error_reports TO eb_app;

-- Platform-wide: every school is offered the same builds.
CREATE TABLE app_releases (
    id uuid PRIMARY KEY,
    version text NOT NULL,
    channel text NOT NULL DEFAULT 'stable' CHECK (channel IN ('stable', 'beta')),
    os text NOT NULL DEFAULT 'windows',
    notes text NOT NULL DEFAULT '',
    download_url text NOT NULL,
    sha256 text NOT NULL,
    required boolean NOT NULL DEFAULT false,
    rollout_percent integer NOT NULL DEFAULT 100 CHECK (rollout_percent BETWEEN 0 AND 100),
    published_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX app_releases_os_channel ON app_releases (os, channel);
GRANT SELECT, INSERT, UPDATE, DELETE ON app_releases TO eb_app;

-- How far the student pull has read each table of the cloud, per campus.
CREATE TABLE cloud_changes (
    tenant_id uuid NOT NULL REFERENCES tenants(id) ON DELETE CASCADE,
    campus_id uuid NOT NULL,
    table_name text NOT NULL,
    since text,
    updated_at timestamptz NOT NULL DEFAULT now(),
    PRIMARY KEY (tenant_id, campus_id, table_name)
);
ALTER TABLE cloud_changes ENABLE ROW LEVEL SECURITY;
CREATE POLICY tenant_isolation ON cloud_changes
    USING (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid)
    WITH CHECK (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid);
GRANT SELECT, INSERT, UPDATE, DELETE ON cloud_changes TO eb_app;
