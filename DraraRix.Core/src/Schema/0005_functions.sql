-- Functions that read across schools before a school is chosen (sign-in, public verify links,
-- machines). They run as the owner (SECURITY DEFINER) and filter explicitly.

-- A bearer token's hash → its token, school, campus, user and kind; no row when unknown, revoked,
-- expired or its user disabled.
CREATE FUNCTION eb_resolve_token(hash text)
RETURNS TABLE (token_id uuid, tenant_id uuid, campus_id uuid, user_id uuid, kind text, host_id text)
LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT d.id, d.tenant_id, d.campus_id, d.user_id, d.kind, d.host_id
    FROM device_tokens d LEFT JOIN users u ON u.id = d.user_id
    WHERE d.token_hash = hash AND d.revoked_at IS NULL
      AND (d.expires_at IS NULL OR d.expires_at > now())
      AND (d.user_id IS NULL OR u.is_active)
    LIMIT 1
$$;

-- The account a login (email, mobile or legacy username) names.
CREATE FUNCTION eb_auth_lookup(login text)
RETURNS TABLE (id uuid, password text, is_active boolean)
LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT u.id, u.password, u.is_active FROM users u
    WHERE u.login_email = eb_email(login) OR u.login_mobile = eb_mobile(login)
       OR lower(u.username) = lower(btrim(login))
    ORDER BY (u.login_email = eb_email(login)) IS TRUE DESC, (u.login_mobile = eb_mobile(login)) IS TRUE DESC
    LIMIT 1
$$;

-- The schools an account belongs to (one row a school, staff before family), the school joined
-- first coming first.
CREATE FUNCTION eb_user_memberships(uid uuid)
RETURNS TABLE (tenant_id uuid, tenant_name text, kind text)
LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT x.tenant_id, x.name, x.kind FROM (
        SELECT DISTINCT ON (m.tenant_id) m.tenant_id, t.name, m.kind,
               min(m.created_at) OVER (PARTITION BY m.tenant_id) AS since
        FROM memberships m JOIN tenants t ON t.id = m.tenant_id
        WHERE m.user_id = uid AND m.is_active
        ORDER BY m.tenant_id, m.kind <> 'staff', m.created_at) x
    ORDER BY x.since, x.tenant_id
$$;

-- 'email' or 'mobile' when another account (not "except") signs in with it, else NULL.
CREATE FUNCTION eb_login_taken(e text, p text, except_id uuid)
RETURNS text LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT CASE
        WHEN e IS NOT NULL AND EXISTS (SELECT 1 FROM users WHERE login_email = eb_email(e) AND id IS DISTINCT FROM except_id) THEN 'email'
        WHEN p IS NOT NULL AND EXISTS (SELECT 1 FROM users WHERE login_mobile = eb_mobile(p) AND id IS DISTINCT FROM except_id) THEN 'mobile'
    END
$$;

CREATE FUNCTION eb_username_taken(uname text)
RETURNS boolean LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT EXISTS (SELECT 1 FROM users WHERE lower(username) = lower(btrim(uname)))
$$;

-- How many schools this database holds (setup runs only on an empty one).
CREATE FUNCTION eb_tenant_count()
RETURNS integer LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT count(*)::int FROM tenants
$$;

-- Licences come only from a signed activation (LicenceService); this grants none here.
CREATE FUNCTION eb_admin_grant_license(plan text, n integer, days integer)
RETURNS integer LANGUAGE sql STABLE AS $$ SELECT 0 $$;

-- A biometric machine by its serial number (the machine is not signed in).
CREATE FUNCTION eb_biometric_device(serial text)
RETURNS TABLE (id uuid, tenant_id uuid, campus_id uuid, enabled boolean)
LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT d.id, d.tenant_id, d.campus_id, d.enabled FROM biometric_devices d
    WHERE upper(btrim(d.serial_no)) = serial LIMIT 1
$$;

-- A public certificate link: the row only when the id and its code match.
CREATE FUNCTION eb_verify_certificate(cert uuid, code text)
RETURNS TABLE (kind text, serial_no text, issued_on date, status text, cancel_reason text, data jsonb, branding jsonb)
LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT c.kind, c.serial_no, c.issued_on, c.status, c.cancel_reason, d.data, coalesce(d.branding, '{}'::jsonb)
    FROM certificates c LEFT JOIN document_snapshots d ON d.id = c.snapshot_id
    WHERE c.id = cert AND c.verify_code = code
$$;

-- A public ID-card link: the frozen card when the id and its card_code match, with the
-- student's status and the student's newest card.
CREATE FUNCTION eb_verify_card(card uuid, code text)
RETURNS TABLE (subject_id uuid, data jsonb, branding jsonb, created_at timestamptz, student_status text, latest_card uuid)
LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT d.subject_id, d.data, coalesce(d.branding, '{}'::jsonb), d.created_at, s.status,
           (SELECT l.id FROM document_snapshots l WHERE l.kind = 'student_card' AND l.subject_id = d.subject_id
            ORDER BY l.created_at DESC, l.id DESC LIMIT 1)
    FROM document_snapshots d JOIN students s ON s.id = d.subject_id
    WHERE d.id = card AND d.kind = 'student_card' AND d.data->>'card_code' = code AND code <> ''
$$;

-- Student search (StudentSearch): exact hits first — admission number (also without leading
-- zeros), roll number, B-form, family code, or a guardian's phone by its last 10 digits.
CREATE FUNCTION eb_student_lookup(campus uuid, q text, p_phone text, n integer)
RETURNS SETOF uuid LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT s.id FROM students s
    LEFT JOIN families f ON f.id = s.family_id
    WHERE s.tenant_id = eb_current_tenant() AND s.campus_id = campus AND (
          lower(s.admission_no) = q
       OR (q ~ '^[0-9]+$' AND ltrim(q, '0') <> '' AND ltrim(regexp_replace(coalesce(s.admission_no, ''), '\D', '', 'g'), '0') = ltrim(q, '0'))
       OR lower(s.b_form_no) = q
       OR lower(f.family_code) = q
       OR EXISTS (SELECT 1 FROM enrollments e WHERE e.student_id = s.id AND e.status = 'active' AND lower(e.roll_no) = q)
       OR (p_phone IS NOT NULL AND EXISTS (SELECT 1 FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id
               WHERE gs.student_id = s.id AND gs.revoked_at IS NULL AND right(regexp_replace(g.phone, '\D', '', 'g'), 10) = p_phone)))
    ORDER BY s.status = 'active' DESC, s.admission_no
    LIMIT n
$$;

-- Student search by name: the name (English or Urdu) or the father's name starts with, then
-- contains, the (LIKE-escaped) text; ids in "skip" are left out.
CREATE FUNCTION eb_student_name_search(campus uuid, lower_q text, raw_q text, skip uuid[], n integer)
RETURNS SETOF uuid LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT s.id FROM students s
    WHERE s.tenant_id = eb_current_tenant() AND s.campus_id = campus AND NOT (s.id = ANY(coalesce(skip, '{}')))
      AND (lower(s.full_name) LIKE '%' || lower_q || '%' OR s.full_name_ur LIKE '%' || raw_q || '%'
           OR lower(s.father_name) LIKE '%' || lower_q || '%')
    ORDER BY lower(s.full_name) LIKE lower_q || '%' DESC, s.status = 'active' DESC, s.full_name
    LIMIT n
$$;

-- The list quick filter over students (ListSearch words, already folded): every word must
-- match the name, Urdu name, father's name, family code or class (substring), the admission or
-- roll number (exact, or without leading zeros), or for 4+ digit words a guardian phone.
CREATE FUNCTION eb_student_find(campus uuid, words text[])
RETURNS SETOF uuid LANGUAGE sql STABLE SECURITY DEFINER SET search_path = public AS $$
    SELECT s.id FROM students s
    LEFT JOIN families f ON f.id = s.family_id
    LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
    WHERE s.tenant_id = eb_current_tenant() AND s.campus_id = campus
      AND NOT EXISTS (
        SELECT 1 FROM unnest(words) w
        WHERE NOT (
              eb_fold(s.admission_no) = w OR eb_fold(e.roll_no) = w
           OR (w ~ '^[0-9]+$' AND ltrim(w, '0') <> '' AND (
                  ltrim(regexp_replace(coalesce(s.admission_no, ''), '\D', '', 'g'), '0') = ltrim(w, '0')
               OR ltrim(regexp_replace(coalesce(e.roll_no, ''), '\D', '', 'g'), '0') = ltrim(w, '0')))
           OR (w !~ '^[0-9]+$' AND (
                  eb_fold(s.full_name) LIKE '%' || w || '%' OR eb_fold(s.full_name_ur) LIKE '%' || w || '%'
               OR eb_fold(s.father_name) LIKE '%' || w || '%' OR eb_fold(f.family_code) LIKE '%' || w || '%'
               OR eb_fold(s.admission_no) LIKE '%' || w || '%' OR eb_fold(e.roll_no) LIKE '%' || w || '%'))
           OR (w ~ '^[0-9]+$' AND (
                  eb_fold(s.full_name) ~ ('(^|[^0-9])' || w || '([^0-9]|$)') OR eb_fold(f.family_code) ~ ('(^|[^0-9])' || w || '([^0-9]|$)')))
           OR (w ~ '^[0-9]{4,}$' AND EXISTS (SELECT 1 FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id
                  WHERE gs.student_id = s.id AND regexp_replace(coalesce(g.phone, ''), '\D', '', 'g') LIKE '%' || w || '%'))))
$$;

-- users.login_email and login_mobile: the sign-in keys, stamped from email and phone.
CREATE FUNCTION eb_user_logins() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.login_email := eb_email(NEW.email);
    NEW.login_mobile := eb_mobile(NEW.phone);
    RETURN NEW;
END $$;
CREATE TRIGGER users_logins BEFORE INSERT OR UPDATE ON users
    FOR EACH ROW EXECUTE FUNCTION eb_user_logins();

-- The tenant-wide deletion log the mirror ships (Sync/Mirror.cs): a row deleted from a mirrored
-- table is recorded with its table and id.
CREATE FUNCTION eb_log_deletion() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO mirror_deletions (tenant_id, table_name, row_id) VALUES (OLD.tenant_id, TG_TABLE_NAME, OLD.id);
    RETURN NULL;
END $$;
DO $$
DECLARE t text;
BEGIN
    FOREACH t IN ARRAY ARRAY['subjects', 'rooms', 'bell_schedules', 'calendar_days', 'timetables', 'timetable_entries',
        'substitutions', 'attendance_registers', 'attendance_marks', 'attendance_corrections', 'exam_papers', 'exam_schedule',
        'exam_candidates', 'diary_entries', 'notices', 'roles', 'memberships', 'role_assignments', 'transport_routes',
        'transport_stops', 'transport_assignments', 'library_books', 'library_copies', 'library_loans']
    LOOP
        EXECUTE format('CREATE TRIGGER %I AFTER DELETE ON %I FOR EACH ROW EXECUTE FUNCTION eb_log_deletion()', t || '_deletions', t);
    END LOOP;
END $$;
