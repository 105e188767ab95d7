-- Every table the code reads and writes (foreign keys in 0003, row-level security in 0004).
CREATE TABLE academic_sessions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    is_current boolean NOT NULL DEFAULT false,
    starts_on date,
    ends_on date,
    name text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE account_budgets (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    fy integer,
    head_id uuid,
    line text,
    amount numeric(14,2) DEFAULT 0,
    updated_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE admission_inquiries (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    status text,
    source text,
    lost_reason text,
    follow_up_on date,
    phone text,
    child_name text,
    number text,
    gender text,
    date_of_birth date,
    class_id uuid,
    parent_name text,
    alt_phone text,
    area text,
    previous_school text,
    referred_by text,
    assigned_to uuid,
    notes text,
    created_by uuid,
    visit_at timestamptz,
    test_at timestamptz,
    test_score numeric(14,2),
    student_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE announcement_dismissals (
    tenant_id uuid NOT NULL,
    announcement_id uuid NOT NULL,
    user_id uuid NOT NULL,
    created_at timestamptz NOT NULL DEFAULT now(),
    PRIMARY KEY (announcement_id, user_id)
);

CREATE TABLE announcements (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    title text,
    body text,
    level text,
    link_url text,
    link_label text,
    starts_at timestamptz,
    ends_at timestamptz,
    is_active boolean NOT NULL DEFAULT true,
    audience text,
    audience_value text
);

CREATE TABLE attendance_corrections (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    status text,
    register_id uuid,
    requested_by uuid,
    reason text,
    changes jsonb DEFAULT '{}',
    decided_by uuid,
    decided_at timestamptz,
    decision_note text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE attendance_marks (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    student_id uuid,
    register_id uuid,
    status text,
    note text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, register_id, student_id)
);

CREATE TABLE attendance_registers (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    entry_id uuid,
    status text NOT NULL DEFAULT 'open',
    date date,
    section_id uuid,
    submitted_at timestamptz,
    group_key text,
    taken_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE NULLS NOT DISTINCT (section_id, date, entry_id)
);

CREATE TABLE audit_log (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    user_id uuid,
    action text,
    subject_type text,
    subject_id uuid,
    reason text,
    details jsonb DEFAULT '{}',
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE bank_accounts (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    bank_name text,
    branch_name text,
    branch_code text,
    account_title text,
    account_no text,
    iban text,
    is_default boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE bank_statement_lines (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    statement_id uuid,
    line_no integer,
    txn_date date,
    description text,
    reference text,
    amount numeric(14,2) DEFAULT 0,
    line_key text,
    status text,
    challan_id uuid,
    expected numeric(14,2),
    note text,
    payment_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE bank_statements (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    sha256 text,
    bank_account_id uuid,
    filename text,
    created_by uuid,
    summary jsonb DEFAULT '{}',
    period_from date,
    period_to date,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE bell_schedules (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    name text,
    shift text,
    weekdays jsonb NOT NULL DEFAULT '[]',
    effective_from date,
    priority integer,
    effective_to date,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE bell_slots (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    schedule_id uuid,
    ordinal integer,
    period_no integer,
    kind text,
    label text,
    starts_at time,
    ends_at time
);

CREATE TABLE biometric_devices (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    serial_no text,
    name text,
    enabled boolean NOT NULL DEFAULT true,
    last_seen_at timestamptz,
    last_ip text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE biometric_punches (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    device_id uuid,
    punched_at timestamptz,
    pin text,
    result text,
    source text,
    staff_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (device_id, pin, punched_at)
);

CREATE TABLE calendar_days (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    label text,
    kind text,
    date date,
    schedule_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE NULLS NOT DISTINCT (tenant_id, campus_id, date)
);

CREATE TABLE campuses (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    ntn text,
    city text,
    settings jsonb NOT NULL DEFAULT '{}',
    series_prefix text,
    late_fee_mode text,
    late_fee_amount numeric(14,2),
    late_fee_cap numeric(14,2),
    late_fee_grace_days integer,
    code text,
    name text,
    is_active boolean NOT NULL DEFAULT true,
    name_ur text,
    address text,
    phone text,
    timezone text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE cashier_sessions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    user_id uuid,
    status text NOT NULL DEFAULT 'open',
    closed_at timestamptz,
    opened_at timestamptz,
    opening_float numeric(14,2) DEFAULT 0,
    expected_cash numeric(14,2),
    counted_cash numeric(14,2),
    difference numeric(14,2),
    handed_over_to uuid,
    notes text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE certificates (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    kind text,
    serial_no text,
    issued_on date,
    snapshot_id uuid,
    status text NOT NULL DEFAULT 'issued',
    dues_waiver text,
    cancel_reason text,
    student_id uuid,
    verify_code text,
    issued_by uuid,
    cancelled_by uuid,
    cancelled_at timestamptz,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE challan_lines (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    challan_id uuid,
    fee_charge_id uuid,
    label text,
    amount numeric(14,2) DEFAULT 0
);

CREATE TABLE challans (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    challan_no text,
    status text NOT NULL DEFAULT 'issued',
    closed_reason text,
    closed_at timestamptz,
    replaced_by uuid,
    student_id uuid,
    family_id uuid,
    bank_account_id uuid,
    issued_on date,
    due_on date,
    valid_until date,
    amount_due numeric(14,2) NOT NULL DEFAULT 0,
    late_fee numeric(14,2) NOT NULL DEFAULT 0,
    created_by uuid,
    snapshot_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, challan_no)
);

CREATE TABLE concessions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    student_id uuid,
    effective_to date,
    effective_from date,
    fee_head_id uuid,
    kind text,
    percent numeric(8,2),
    amount numeric(14,2) DEFAULT 0,
    reason text,
    approved_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE coupons (
    is_active boolean NOT NULL DEFAULT true,
    valid_until date,
    max_uses integer,
    used integer,
    plans jsonb,
    cycle text,
    code text PRIMARY KEY
);

CREATE TABLE device_tokens (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    user_id uuid,
    kind text,
    name text,
    token_hash text,
    expires_at timestamptz,
    last_used_at timestamptz,
    revoked_at timestamptz,
    host_id text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (token_hash)
);

CREATE TABLE diary_entries (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    section_id uuid,
    body text,
    subject_id uuid,
    for_date date,
    status text,
    kind text,
    due_on date,
    posted_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE document_prints (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    snapshot_id uuid,
    outcome text,
    copies jsonb,
    is_reprint boolean NOT NULL DEFAULT false,
    printer text,
    workstation text,
    error text,
    printed_by uuid,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE document_snapshots (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    subject_type text,
    subject_id uuid,
    data jsonb DEFAULT '{}',
    kind text,
    branding jsonb DEFAULT '{}',
    template_version integer,
    layout jsonb,
    sha256 text,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE document_templates (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    version integer,
    status text,
    layout jsonb,
    published_at timestamptz,
    kind text,
    name text,
    published_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE enrollments (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    student_id uuid,
    status text NOT NULL DEFAULT 'active',
    section_id uuid,
    roll_no text,
    starts_on date,
    session_id uuid,
    subject_groups jsonb,
    ends_on date,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE exam_candidates (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    student_id uuid,
    exam_id uuid,
    roll_no integer,
    section_id uuid,
    status text,
    withheld_reason text,
    decided_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE exam_papers (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    section_id uuid,
    exam_id uuid,
    group_key text,
    component text,
    status text NOT NULL DEFAULT 'draft',
    max_marks numeric,
    subject_id uuid,
    teacher_id uuid,
    pass_marks numeric,
    lock_version integer NOT NULL DEFAULT 0,
    submitted_at timestamptz,
    approved_by uuid,
    approved_at timestamptz,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE exam_parts (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    part_exam_id uuid,
    exam_id uuid,
    weight numeric,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE exam_schedule (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    sits_on date,
    exam_id uuid,
    class_id uuid,
    subject_id uuid,
    starts_at time,
    ends_at time,
    room text,
    note text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, exam_id, class_id, subject_id)
);

CREATE TABLE exams (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    published_version integer NOT NULL DEFAULT 0,
    starts_on date,
    session_id uuid,
    kind text,
    grade_scale_id uuid,
    name text,
    pass_rule text,
    status text NOT NULL DEFAULT 'draft',
    attendance_from date,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE families (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    family_code text,
    name text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    row_version bigint NOT NULL DEFAULT 0
);

CREATE TABLE fee_charges (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    student_id uuid,
    fee_head_id uuid,
    period_month date,
    due_on date,
    amount numeric(14,2) NOT NULL DEFAULT 0,
    concession_amount numeric(14,2) NOT NULL DEFAULT 0,
    description text,
    status text,
    source_key text,
    source text,
    cancelled_reason text,
    session_id uuid,
    created_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE fee_heads (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    name text,
    sort_order integer,
    code text,
    kind text,
    is_active boolean NOT NULL DEFAULT true,
    name_ur text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, code)
);

CREATE TABLE fee_plans (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    session_id uuid,
    class_id uuid,
    amount numeric(14,2) DEFAULT 0,
    frequency text,
    effective_from date,
    effective_to date,
    due_day integer,
    fee_head_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE fixed_assets (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    voucher_id uuid,
    sale_voucher_id uuid,
    code text,
    name text,
    category text,
    location text,
    supplier text,
    bought_on date,
    cost numeric(14,2) DEFAULT 0,
    residual numeric(14,2),
    method text,
    rate numeric(8,2),
    status text NOT NULL DEFAULT 'in_use',
    disposed_on date,
    disposal_amount numeric(14,2),
    disposal_note text,
    created_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE grade_scales (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    bands jsonb,
    name text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE guardian_notifications (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    body text,
    student_id uuid,
    occurred_on date,
    scope text,
    refer_type text
);

CREATE TABLE guardian_student (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    student_id uuid,
    guardian_id uuid,
    revoked_at timestamptz,
    approved_at timestamptz,
    relation text,
    can_view_attendance boolean NOT NULL DEFAULT false,
    can_view_fees boolean NOT NULL DEFAULT false,
    can_view_results boolean NOT NULL DEFAULT false,
    can_pay boolean NOT NULL DEFAULT false,
    can_apply_leave boolean NOT NULL DEFAULT false,
    is_primary boolean NOT NULL DEFAULT false,
    approved_by uuid,
    revoked_reason text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    row_version bigint NOT NULL DEFAULT 0
);

CREATE TABLE guardians (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    full_name text,
    phone text,
    cnic text,
    email text,
    user_id uuid,
    full_name_ur text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    row_version bigint NOT NULL DEFAULT 0
);

CREATE TABLE host_links (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    cloud_url text,
    token text,
    host_id text,
    connected_by uuid,
    connected_at timestamptz,
    last_check_at timestamptz,
    last_check_ok boolean NOT NULL DEFAULT false,
    last_error text,
    mirror_state jsonb NOT NULL DEFAULT '{}',
    seeded_at timestamptz,
    mode text NOT NULL DEFAULT 'branch',
    replica_state jsonb NOT NULL DEFAULT '{}',
    pulled_at timestamptz,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (campus_id)
);

CREATE TABLE hostel_outpasses (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    due_back_at timestamptz,
    student_id uuid,
    back_at timestamptz,
    guardian_id uuid,
    taken_by text,
    taken_by_cnic text,
    reason text,
    out_at timestamptz,
    issued_by uuid,
    received_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE hostel_rooms (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    name text,
    block text,
    gender text,
    beds integer,
    monthly_fee numeric(14,2),
    is_active boolean NOT NULL DEFAULT true,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE hostel_stays (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    room_id uuid,
    bed_no smallint,
    monthly_fee numeric(14,2),
    student_id uuid,
    starts_on date,
    ends_on date,
    created_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE import_rows (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    row_no integer,
    status text,
    import_id uuid,
    student_id uuid,
    message text,
    UNIQUE (import_id, row_no)
);

CREATE TABLE imports (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    filename text,
    sha256 text,
    rows jsonb,
    summary jsonb DEFAULT '{}',
    created_by uuid,
    status text NOT NULL DEFAULT 'importing',
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE inquiry_events (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    kind text,
    body text,
    at timestamptz,
    inquiry_id uuid,
    "by" uuid
);

CREATE TABLE leave_requests (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    status text,
    student_id uuid,
    from_date date,
    requested_by uuid,
    to_date date,
    reason text,
    decided_by uuid,
    decided_at timestamptz,
    decision_note text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE library_books (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    title text,
    author text,
    publisher text,
    isbn text,
    category text,
    language text,
    shelf text,
    price numeric(14,2),
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE library_copies (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    accession_no integer,
    book_id uuid,
    status text,
    acquired_on date,
    note text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE library_loans (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    student_id uuid,
    staff_id uuid,
    copy_id uuid,
    returned_on date,
    due_on date,
    issued_on date,
    issued_by uuid,
    outcome text,
    fine numeric(14,2),
    fine_status text NOT NULL DEFAULT 'none',
    waive_reason text,
    charge_id uuid,
    returned_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE marks (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    paper_id uuid,
    status text,
    student_id uuid,
    obtained numeric,
    updated_by uuid,
    correction_reason text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, paper_id, student_id)
);

CREATE TABLE memberships (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    user_id uuid,
    kind text,
    guardian_id uuid,
    is_active boolean NOT NULL DEFAULT true,
    student_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE message_batches (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    event text,
    title text,
    audience text,
    recipients integer,
    estimated_cost numeric(14,2),
    created_by uuid,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE messages (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    event text,
    channel text,
    to_phone text,
    recipient_name text,
    body text,
    parts smallint,
    dedupe_key text,
    student_id uuid,
    guardian_id uuid,
    created_by uuid,
    status text,
    relayed_at timestamptz,
    sent_at timestamptz,
    delivery text,
    charge numeric(14,2),
    provider_ref text,
    error text,
    hold_reason text,
    delivered_at timestamptz,
    delivery_error text,
    batch_id uuid,
    next_attempt_at timestamptz,
    attempts integer NOT NULL DEFAULT 0,
    staff_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, dedupe_key)
);

CREATE TABLE messaging_accounts (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    status text,
    remote_synced_at timestamptz,
    sandbox boolean NOT NULL DEFAULT false,
    sms_enabled boolean NOT NULL DEFAULT false,
    sms_route text,
    sms_sender text,
    sms_rate numeric(10,4),
    whatsapp_enabled boolean NOT NULL DEFAULT false,
    whatsapp_number text,
    whatsapp_rate numeric(10,4),
    credit_limit numeric(14,2),
    remote_balance numeric(14,2),
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE messaging_gateways (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    driver text,
    config jsonb,
    channel text
);

CREATE TABLE messaging_ledger (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    kind text,
    amount numeric(14,2) DEFAULT 0,
    note text,
    message_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (message_id, kind)
);

CREATE TABLE messaging_orders (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    number text,
    amount numeric(14,2) DEFAULT 0,
    status text,
    reference text,
    requested_by uuid,
    submitted_at timestamptz,
    paid_at timestamptz,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE mirror_deletions (
    id bigserial PRIMARY KEY,
    tenant_id uuid NOT NULL,
    table_name text NOT NULL,
    row_id uuid NOT NULL,
    deleted_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE notice_acks (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    notice_id uuid,
    student_id uuid,
    user_id uuid,
    acked_at timestamptz,
    UNIQUE NULLS NOT DISTINCT (notice_id, student_id, user_id)
);

CREATE TABLE notices (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    title text,
    body text,
    audience text,
    section_ids jsonb,
    needs_ack boolean NOT NULL DEFAULT false,
    publish_on date,
    expires_on date,
    status text,
    posted_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE notification_rules (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    event text,
    enabled boolean NOT NULL DEFAULT true,
    channel text,
    language text,
    template text,
    updated_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, campus_id, event)
);

CREATE TABLE number_series (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    doc_type text,
    prefix text,
    next_value bigint,
    UNIQUE NULLS NOT DISTINCT (tenant_id, campus_id, doc_type)
);

CREATE TABLE payment_allocations (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    amount numeric(14,2) NOT NULL DEFAULT 0,
    fee_charge_id uuid,
    student_id uuid,
    payment_id uuid,
    fee_head_id uuid,
    kind text
);

CREATE TABLE payment_gateways (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    provider text,
    enabled boolean NOT NULL DEFAULT true,
    mode text,
    merchant_id text,
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE payment_intents (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    amount numeric(14,2) DEFAULT 0,
    status text,
    payment_id uuid,
    student_id uuid,
    provider text,
    txn_ref text,
    whole_family boolean NOT NULL DEFAULT false,
    provider_txn text,
    response_code text,
    response_message text,
    created_by uuid,
    paid_at timestamptz,
    expires_at timestamptz,
    receipt_no text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (txn_ref)
);

CREATE TABLE payments (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    idempotency_key uuid,
    kind text,
    amount numeric(14,2) NOT NULL DEFAULT 0,
    cashier_session_id uuid,
    method text,
    posted_by uuid,
    posted_at timestamptz,
    receipt_no text,
    posting_date date,
    family_id uuid,
    student_id uuid,
    challan_id uuid,
    reference text,
    payer_name text,
    related_payment_id uuid,
    approved_by uuid,
    reason text,
    created_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, idempotency_key)
);

CREATE TABLE payroll_runs (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    month date,
    status text,
    paid_on date,
    created_by uuid,
    gross numeric(14,2) DEFAULT 0,
    deductions numeric(14,2) DEFAULT 0,
    net numeric(14,2) DEFAULT 0,
    staff_count integer,
    approved_by uuid,
    approved_at timestamptz,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE payslips (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    staff_id uuid,
    net numeric(14,2) DEFAULT 0,
    run_id uuid,
    income_tax numeric(14,2) DEFAULT 0,
    gross numeric(14,2) DEFAULT 0,
    deductions jsonb DEFAULT '[]',
    snapshot_id uuid,
    basic numeric(14,2) DEFAULT 0,
    allowances jsonb DEFAULT '[]',
    unpaid_days integer,
    unpaid_deduction numeric(14,2) DEFAULT 0,
    advance_recovery numeric(14,2) DEFAULT 0,
    bonus numeric(14,2) DEFAULT 0,
    other_deduction numeric(14,2) DEFAULT 0,
    note text,
    total_deductions numeric(14,2) DEFAULT 0,
    unpaid_manual boolean NOT NULL DEFAULT false,
    pf_employee numeric(14,2) DEFAULT 0,
    pf_employer numeric(14,2) DEFAULT 0,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE pf_loans (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    staff_id uuid,
    voucher_id uuid,
    amount numeric(14,2) DEFAULT 0,
    monthly_recovery numeric(14,2) DEFAULT 0,
    recovered numeric(14,2) NOT NULL DEFAULT 0,
    given_on date,
    reason text,
    status text NOT NULL DEFAULT 'open',
    cancel_reason text,
    created_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE plan_addons (
    code text PRIMARY KEY,
    name text,
    edition text,
    yearly numeric(14,2),
    blurb text,
    is_public boolean NOT NULL DEFAULT false,
    sort integer
);

CREATE TABLE plan_catalog (
    code text PRIMARY KEY,
    sort integer,
    name text,
    monthly numeric(14,2),
    yearly numeric(14,2),
    campuses integer,
    students integer,
    highlight boolean NOT NULL DEFAULT false,
    blurb text,
    is_public boolean NOT NULL DEFAULT false,
    lifetime integer,
    offline_campuses integer,
    offline_students integer,
    offline_public boolean NOT NULL DEFAULT false
);

CREATE TABLE plan_requests (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    edition text,
    plan_code text,
    cycle text,
    note text,
    coupon_code text,
    status text NOT NULL DEFAULT 'pending',
    decided_at timestamptz,
    requested_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE platform_settings (
    "key" text PRIMARY KEY,
    value jsonb,
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE promotions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    student_id uuid,
    action text,
    applied_at timestamptz,
    from_session_id uuid,
    to_session_id uuid,
    from_section_id uuid,
    to_section_id uuid,
    basis text,
    decided_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, from_session_id, student_id)
);

CREATE TABLE provident_fund (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    staff_id uuid,
    employee numeric(14,2) DEFAULT 0,
    employer numeric(14,2) DEFAULT 0,
    note text,
    reverses_id uuid,
    kind text,
    voucher_id uuid,
    month date,
    created_by uuid,
    run_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (run_id, staff_id, kind)
);

CREATE TABLE result_publications (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    exam_id uuid,
    version integer,
    published_by uuid,
    reason text,
    students integer,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE result_remarks (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    student_id uuid,
    exam_id uuid,
    teacher_remark text,
    conduct text,
    co_curricular text,
    principal_remark text,
    updated_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, exam_id, student_id)
);

CREATE TABLE role_assignments (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    role_id uuid,
    user_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE role_permissions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    role_id uuid,
    permission text,
    UNIQUE (role_id, permission)
);

CREATE TABLE roles (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    "key" text,
    name text,
    is_system boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, "key")
);

CREATE TABLE rooms (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    name text,
    kind text,
    capacity integer,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (campus_id, name)
);

CREATE TABLE salary_advances (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    staff_id uuid,
    amount numeric(14,2) DEFAULT 0,
    recovered numeric(14,2) NOT NULL DEFAULT 0,
    monthly_recovery numeric(14,2) DEFAULT 0,
    given_on date,
    note text,
    created_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE salary_tax_deposits (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    voided_at timestamptz,
    month date,
    voucher_id uuid,
    cpr_no text,
    deposited_on date,
    amount numeric(14,2) DEFAULT 0,
    created_by uuid,
    voided_by uuid,
    void_reason text,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE saved_views (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    name text,
    route text,
    params jsonb DEFAULT '{}',
    user_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, user_id, name)
);

CREATE TABLE school_classes (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    name text,
    level_order integer,
    name_ur text,
    program_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE school_modules (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    module text,
    enabled boolean NOT NULL DEFAULT true,
    updated_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE sections (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    name text,
    class_id uuid,
    session_id uuid,
    class_teacher_id uuid,
    medium text,
    shift text,
    capacity integer,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE NULLS NOT DISTINCT (tenant_id, session_id, class_id, name, shift)
);

CREATE TABLE staff (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    status text,
    full_name text,
    designation text,
    biometric_pin text,
    employee_no text,
    father_name text,
    cnic text,
    ntn text,
    joined_on date,
    left_on date,
    pf_member boolean NOT NULL DEFAULT false,
    full_name_ur text,
    phone text,
    department text,
    bank_name text,
    account_no text,
    basic_salary numeric(14,2) DEFAULT 0,
    allowances jsonb DEFAULT '[]',
    deductions jsonb,
    user_id uuid,
    deduct_tax boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE staff_attendance (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    staff_id uuid,
    status text,
    check_in time,
    check_out time,
    source text,
    note text,
    marked_by uuid,
    leave_request_id uuid,
    date date,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE staff_leave_requests (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    days integer,
    staff_id uuid,
    status text,
    kind text,
    from_date date,
    to_date date,
    reason text,
    requested_by uuid,
    decided_by uuid,
    decided_at timestamptz,
    decision_note text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE store_items (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    code text,
    name text,
    category text,
    unit text,
    sale_price numeric(14,2),
    cost_price numeric(14,2),
    reorder_level integer,
    is_active boolean NOT NULL DEFAULT true,
    on_hand integer,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE store_moves (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    item_id uuid,
    kind text,
    qty integer,
    unit_price numeric(14,2),
    student_id uuid,
    sale_id uuid,
    reference text,
    created_by uuid,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE students (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    full_name text,
    status text NOT NULL DEFAULT 'active',
    family_id uuid,
    admission_no text,
    full_name_ur text,
    father_name text,
    date_of_birth date,
    photo_path text,
    admitted_on date,
    gender text,
    section text,
    section_id uuid,
    is_active boolean NOT NULL DEFAULT true,
    self_service_enabled boolean NOT NULL DEFAULT false,
    b_form_no text,
    board_details jsonb DEFAULT '{}',
    previous_school text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    row_version bigint NOT NULL DEFAULT 0
);

CREATE TABLE subjects (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    name text,
    name_ur text,
    code text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE subscription_invoices (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    number text,
    amount numeric(14,2) DEFAULT 0,
    status text,
    due_on date,
    period_from date,
    plan_code text,
    cycle text,
    period_to date,
    list_amount numeric(14,2),
    discount numeric(14,2),
    coupon_code text,
    submitted_reference text,
    submitted_at timestamptz,
    paid_at timestamptz,
    note text,
    addon_code text,
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE substitutions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    substitute_id uuid,
    cancelled boolean NOT NULL DEFAULT false,
    entry_id uuid,
    date date,
    room_id uuid,
    reason text,
    created_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE support_messages (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    ticket_id uuid,
    author_kind text,
    author_id uuid,
    body text,
    attachment text,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE support_tickets (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    number bigserial,
    subject text,
    category text,
    priority text,
    status text,
    opened_by uuid,
    last_message_at timestamptz,
    resolved_at timestamptz,
    assigned_to uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE sync_batches (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    next_attempt_at timestamptz,
    status text NOT NULL DEFAULT 'open',
    attempts integer NOT NULL DEFAULT 0,
    first_seq bigint,
    acked_at timestamptz,
    last_seq bigint,
    event_count integer,
    last_error text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE sync_conflicts (
    tenant_id uuid NOT NULL,
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    table_name text,
    row_id uuid,
    local_row jsonb,
    cloud_row jsonb,
    resolved_at timestamptz,
    resolved_by uuid,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE sync_outbox (
    seq bigserial PRIMARY KEY,
    tenant_id uuid NOT NULL,
    campus_id uuid,
    event_id uuid NOT NULL DEFAULT gen_random_uuid() UNIQUE,
    event_type text NOT NULL,
    aggregate_type text NOT NULL,
    aggregate_id uuid,
    payload jsonb NOT NULL DEFAULT '{}',
    occurred_at timestamptz NOT NULL DEFAULT now(),
    batch_id uuid,
    acked_at timestamptz,
    attempts integer NOT NULL DEFAULT 0,
    last_error text
);

CREATE TABLE sync_state (
    tenant_id uuid NOT NULL,
    campus_id uuid NOT NULL,
    last_success_at timestamptz,
    last_attempt_at timestamptz,
    last_error text,
    consecutive_failures integer NOT NULL DEFAULT 0,
    PRIMARY KEY (tenant_id, campus_id)
);

CREATE TABLE tenants (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    settings jsonb NOT NULL DEFAULT '{}',
    name text,
    slug text,
    trial_ends_at timestamptz,
    plan_code text,
    paid_through date,
    billing_status text,
    edition text,
    addons jsonb NOT NULL DEFAULT '{}',
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE timetable_entries (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    section_id uuid,
    subject_id uuid,
    teacher_id uuid,
    timetable_id uuid,
    weekday integer,
    period_no integer,
    group_key text,
    room_id uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE timetables (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    session_id uuid,
    status text,
    effective_from date,
    shift text,
    version integer,
    notes text,
    published_at timestamptz,
    published_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE transport_assignments (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    route_id uuid,
    monthly_fee numeric(14,2),
    starts_on date,
    ends_on date,
    student_id uuid,
    stop_id uuid,
    trip text,
    created_by uuid,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE transport_routes (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    campus_id uuid,
    is_active boolean NOT NULL DEFAULT true,
    name text,
    vehicle_no text,
    vehicle_kind text,
    capacity integer,
    driver_name text,
    driver_phone text,
    driver_cnic text,
    attendant_name text,
    monthly_fee numeric(14,2),
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE transport_stops (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    route_id uuid,
    name text,
    sequence integer,
    pickup_at time,
    drop_at time,
    monthly_fee numeric(14,2),
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (route_id, sequence)
);

CREATE TABLE user_preferences (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id uuid NOT NULL,
    value jsonb,
    user_id uuid,
    "key" text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (tenant_id, user_id, key)
);

CREATE TABLE users (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    name text NOT NULL,
    username text,
    email text,
    phone text,
    password text NOT NULL,
    is_active boolean NOT NULL DEFAULT true,
    locale text,
    -- The sign-in keys, stamped from email and phone as LoginIdentifier normalises them
    -- (trigger in 0005); unique across every school.
    login_email text UNIQUE,
    login_mobile text UNIQUE,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);
CREATE UNIQUE INDEX users_username_key ON users (lower(username));

-- A student is out on one pass at a time.
CREATE UNIQUE INDEX hostel_outpasses_open ON hostel_outpasses (student_id) WHERE back_at IS NULL;
