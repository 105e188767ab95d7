-- Names the given report SQL uses for the real tables (Reports/DefaultersReport.cs,
-- Reports/CampusComparison.cs). The views run with the caller's rights, so row-level security
-- still applies to the app role.

-- A student's fee state, compared with students.status as text.
CREATE TYPE fee_status AS ENUM ('No Dues');
CREATE CAST (fee_status AS text) WITH INOUT AS IMPLICIT;

-- students.is_active follows the status; section_id and section (class and section name) follow
-- the student's active enrollment.
ALTER TABLE students ADD FOREIGN KEY (section_id) REFERENCES sections(id) ON DELETE SET NULL;

CREATE FUNCTION eb_student_active() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.is_active := NEW.status = 'active';
    RETURN NEW;
END $$;
CREATE TRIGGER students_active BEFORE INSERT OR UPDATE ON students
    FOR EACH ROW EXECUTE FUNCTION eb_student_active();

CREATE FUNCTION eb_student_section() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    UPDATE students s SET section_id = x.section_id, section = x.section
    FROM (SELECT st.id,
                 (SELECT e.section_id FROM enrollments e WHERE e.student_id = st.id AND e.status = 'active' ORDER BY e.starts_on DESC NULLS LAST LIMIT 1) AS section_id
          FROM students st WHERE st.id = NEW.student_id) y
    LEFT JOIN LATERAL (SELECT y.section_id, trim(coalesce(c.name, '') || ' ' || coalesce(sec.name, '')) AS section
                       FROM sections sec JOIN school_classes c ON c.id = sec.class_id WHERE sec.id = y.section_id) x ON true
    WHERE s.id = y.id AND (s.section_id IS DISTINCT FROM x.section_id OR s.section IS DISTINCT FROM x.section);
    RETURN NULL;
END $$;
CREATE TRIGGER enrollments_student_section AFTER INSERT OR UPDATE OF section_id, status ON enrollments
    FOR EACH ROW EXECUTE FUNCTION eb_student_section();

CREATE VIEW family WITH (security_invoker = true) AS
    SELECT id, tenant_id, campus_id, family_code AS code, name AS name_en FROM families;

CREATE VIEW section WITH (security_invoker = true) AS
    SELECT sec.id, sec.tenant_id, sec.campus_id, sec.name, c.level_order, false AS exclude_from_billing
    FROM sections sec JOIN school_classes c ON c.id = sec.class_id;

-- Every student has one fee account: the student.
CREATE VIEW student_fee_account WITH (security_invoker = true) AS
    SELECT id, tenant_id, id AS student_id FROM students;

-- A payment is void once a reversal names it.
CREATE VIEW payment WITH (security_invoker = true) AS
    SELECT p.id, p.tenant_id, p.student_id, p.amount,
           (SELECT min(r.posted_at) FROM payments r WHERE r.related_payment_id = p.id AND r.kind = 'reversal') AS voided_at
    FROM payments p WHERE p.kind = 'payment';

-- Dues by account: each active charge with what is still owed on it, and each payment's
-- allocations with the payment's total for that student ("paid").
CREATE VIEW fee_due WITH (security_invoker = true) AS
    SELECT fc.student_id AS account_id, fc.tenant_id, fc.period_month, fc.due_on AS asof,
           fc.amount - fc.concession_amount AS amount,
           fc.amount - fc.concession_amount - coalesce((SELECT sum(pa.amount) FROM payment_allocations pa WHERE pa.fee_charge_id = fc.id), 0) AS remaining,
           0.00::numeric AS paid, NULL::uuid AS payment_id
    FROM fee_charges fc WHERE fc.status = 'active'
    UNION ALL
    SELECT pa.student_id, pa.tenant_id, coalesce(fc.period_month, p.posting_date), coalesce(fc.due_on, p.posting_date),
           pa.amount, 0.00::numeric,
           sum(pa.amount) OVER (PARTITION BY pa.payment_id, pa.student_id), pa.payment_id
    FROM payment_allocations pa JOIN payments p ON p.id = pa.payment_id
    LEFT JOIN fee_charges fc ON fc.id = pa.fee_charge_id
    WHERE p.kind = 'payment' AND pa.student_id IS NOT NULL;

-- When each campus's data was last current (its last successful sync).
CREATE VIEW campus_freshness WITH (security_invoker = true) AS
    SELECT tenant_id, campus_id, last_success_at AS data_current_as_of FROM sync_state;
