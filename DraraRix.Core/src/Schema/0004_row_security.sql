-- Row-level security: the app role (eb_app) sees and writes only the rows of the tenant that
-- CampusSession put in app.tenant_id (empty = none). The owner bypasses it as the tables' owner.
DO $$
DECLARE t text;
BEGIN
    FOR t IN SELECT c.table_name FROM information_schema.columns c
             JOIN information_schema.tables b ON b.table_schema = c.table_schema AND b.table_name = c.table_name
             WHERE c.table_schema = 'public' AND c.column_name = 'tenant_id' AND b.table_type = 'BASE TABLE'
    LOOP
        EXECUTE format('ALTER TABLE %I ENABLE ROW LEVEL SECURITY', t);
        EXECUTE format($p$CREATE POLICY tenant_isolation ON %I
            USING (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid)
            WITH CHECK (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid)$p$, t);
    END LOOP;
END $$;

-- A school sees its own tenant row.
ALTER TABLE tenants ENABLE ROW LEVEL SECURITY;
CREATE POLICY tenant_isolation ON tenants
    USING (id = nullif(current_setting('app.tenant_id', true), '')::uuid)
    WITH CHECK (id = nullif(current_setting('app.tenant_id', true), '')::uuid);

-- Sign-ins are shared across schools: a school sees the people who belong to it (and the caller
-- itself); a new account can be created before its membership.
ALTER TABLE users ENABLE ROW LEVEL SECURITY;
CREATE POLICY users_insert ON users FOR INSERT WITH CHECK (true);
CREATE POLICY users_member ON users
    USING (id = nullif(current_setting('app.user_id', true), '')::uuid
        OR EXISTS (SELECT 1 FROM memberships m WHERE m.user_id = users.id)
        OR EXISTS (SELECT 1 FROM role_assignments r WHERE r.user_id = users.id));
