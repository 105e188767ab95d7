-- The books (Accounts/Books.cs): the heads expenses and other income are filed under, the
-- numbered vouchers with the bill attached to them, and each voucher's double entry.

CREATE TABLE account_heads (
    id          uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id   uuid NOT NULL REFERENCES tenants(id),
    campus_id   uuid NOT NULL REFERENCES campuses(id),
    name        text NOT NULL,
    kind        text NOT NULL CHECK (kind IN ('expense', 'income')),
    -- The heads the system posts to itself (salaries, the fund, assets); NULL for the school's own.
    system_key  text,
    is_active   boolean NOT NULL DEFAULT true,
    sort        integer NOT NULL DEFAULT 0,
    created_at  timestamptz NOT NULL DEFAULT now(),
    updated_at  timestamptz NOT NULL DEFAULT now(),
    UNIQUE (campus_id, system_key)
);
CREATE INDEX account_heads_campus ON account_heads (campus_id, kind, sort);
ALTER TABLE account_heads OWNER TO eb_owner;

CREATE TABLE vouchers (
    id               uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id        uuid NOT NULL REFERENCES tenants(id),
    campus_id        uuid NOT NULL REFERENCES campuses(id),
    voucher_no       text NOT NULL,
    kind             text NOT NULL CHECK (kind IN ('expense', 'income', 'deposit', 'withdrawal', 'opening')),
    head_id          uuid REFERENCES account_heads(id),
    method           text NOT NULL CHECK (method IN ('cash', 'bank')),
    entry_date       date NOT NULL,
    amount           numeric(14,2) NOT NULL CHECK (amount > 0),
    party            text,
    reference        text,
    note             text,
    system_key       text,
    payroll_run_id   uuid,
    attachment       bytea,
    attachment_name  text,
    attachment_type  text,
    status           text NOT NULL DEFAULT 'posted' CHECK (status IN ('posted', 'voided')),
    created_by       uuid,
    created_at       timestamptz NOT NULL DEFAULT now(),
    updated_at       timestamptz NOT NULL DEFAULT now(),
    voided_at        timestamptz,
    voided_by        uuid,
    void_reason      text,
    UNIQUE (campus_id, voucher_no)
);
CREATE INDEX vouchers_campus_date ON vouchers (campus_id, entry_date);
CREATE INDEX vouchers_head ON vouchers (head_id);
ALTER TABLE vouchers OWNER TO eb_owner;

-- The double entry: every voucher's debits equal its credits. account is the cash box, the bank,
-- a head, or the school's own capital (the other side of an opening balance).
CREATE TABLE voucher_lines (
    id          uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id   uuid NOT NULL REFERENCES tenants(id),
    voucher_id  uuid NOT NULL REFERENCES vouchers(id) ON DELETE CASCADE,
    account     text NOT NULL CHECK (account IN ('cash', 'bank', 'head', 'capital')),
    head_id     uuid REFERENCES account_heads(id),
    debit       numeric(14,2) NOT NULL DEFAULT 0 CHECK (debit >= 0),
    credit      numeric(14,2) NOT NULL DEFAULT 0 CHECK (credit >= 0),
    CHECK ((debit = 0) <> (credit = 0)),
    CHECK ((account = 'head') = (head_id IS NOT NULL))
);
CREATE INDEX voucher_lines_voucher ON voucher_lines (voucher_id);
CREATE INDEX voucher_lines_head ON voucher_lines (head_id);
ALTER TABLE voucher_lines OWNER TO eb_owner;

ALTER TABLE account_heads ENABLE ROW LEVEL SECURITY;
CREATE POLICY tenant_isolation ON account_heads
    USING (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid)
    WITH CHECK (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid);
GRANT SELECT, INSERT, UPDATE, DELETE ON account_heads TO eb_app;

ALTER TABLE vouchers ENABLE ROW LEVEL SECURITY;
CREATE POLICY tenant_isolation ON vouchers
    USING (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid)
    WITH CHECK (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid);
GRANT SELECT, INSERT, UPDATE, DELETE ON vouchers TO eb_app;

ALTER TABLE voucher_lines ENABLE ROW LEVEL SECURITY;
CREATE POLICY tenant_isolation ON voucher_lines
    USING (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid)
    WITH CHECK (tenant_id = nullif(current_setting('app.tenant_id', true), '')::uuid);
GRANT SELECT, INSERT, UPDATE, DELETE ON voucher_lines TO eb_app;
