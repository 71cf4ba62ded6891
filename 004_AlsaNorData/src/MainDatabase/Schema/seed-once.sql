-- seed-once: the rows a brand-new main database needs before anything can start -- one
-- branch, one tenant, this device, the sync gate and pull cursor, the perpetual number
-- sequences and the reference categories and dosage forms. Run once by MainDatabaseSeeder
-- with @now, @branchId, @tenantId, @deviceId and @deviceCode. The branch, tenant and
-- reference-row ids are the same on every install; the device id is new on each seed.

INSERT INTO branches
    (id, branch_code, name_ar, phone, address, is_default, is_active, approval_state,
     created_at_utc, updated_at_utc)
VALUES
    (@branchId, 'MAIN', 'الفرع الرئيسي', '', '', 1, 1, 'Approved', @now, @now);

INSERT INTO tenant
    (id, singleton_guard, pharmacy_name_ar, timezone_id, updated_at_utc)
VALUES
    (@tenantId, 1, '', 'Asia/Baghdad', @now);

INSERT INTO devices
    (id, branch_id, device_code, is_this_device, is_active, created_at_utc, updated_at_utc)
VALUES
    (@deviceId, @branchId, @deviceCode, 1, 1, @now, @now);

-- The gate starts open; this device heads its own outbox chain; the database gets its own
-- instance id.
INSERT INTO sync_gate
    (id, gate_state, local_writes_blocked, block_reason, chain_device_id, db_instance_id,
     ledger_state, normal_since_utc, updated_at_utc)
VALUES
    (1, 'normal', 0, '', @deviceId, randomblob(16), 'reliable', @now, @now);

INSERT INTO sync_state (stream_name, last_pull_cursor, last_pulled_server_seq, updated_at_utc)
VALUES ('_global', '', 0, @now);

-- Perpetual sequences (no period); the per-period document numbers create their rows on
-- first use.
INSERT INTO number_sequences
    (sequence_name, period_key, prefix, current_value, pad_width, format_template, updated_at_utc)
VALUES
    ('customer_code',              '', 'C-',   0, 6, '{prefix}{number}', @now),
    ('item_sku',                   '', 'IT-',  0, 6, '{prefix}{number}', @now),
    ('supplier_code',              '', 'SUP-', 0, 4, '{prefix}{number}', @now),
    ('employee_code',              '', 'EMP-', 0, 4, '{prefix}{number}', @now),
    ('device_seq.sales',           '', '',     0, 1, '{number}',         @now),
    ('device_seq.stock_movements', '', '',     0, 1, '{number}',         @now),
    ('device_seq.sale_returns',    '', '',     0, 1, '{number}',         @now),
    ('device_seq.customer_payments', '', '',   0, 1, '{number}',         @now);

INSERT INTO item_categories
    (id, name_ar, name_en, sort_order, is_system, created_at_utc, updated_at_utc)
VALUES
    (X'01984A2C00007000A000000000000101', 'عام', 'General', 1, 1, @now, @now);

-- System dosage forms; the English name is the code, as DrugCatalogueStore derives it.
INSERT INTO dosage_forms
    (id, code, name_ar, name_en, is_system, created_at_utc, updated_at_utc)
VALUES
    (X'01984A2C00007000A000000000000201', 'Tablet',      'أقراص',   'Tablet',      1, @now, @now),
    (X'01984A2C00007000A000000000000202', 'Capsule',     'كبسول',   'Capsule',     1, @now, @now),
    (X'01984A2C00007000A000000000000203', 'Syrup',       'شراب',    'Syrup',       1, @now, @now),
    (X'01984A2C00007000A000000000000204', 'Suspension',  'معلق',    'Suspension',  1, @now, @now),
    (X'01984A2C00007000A000000000000205', 'Injection',   'حقن',     'Injection',   1, @now, @now),
    (X'01984A2C00007000A000000000000206', 'Cream',       'كريم',    'Cream',       1, @now, @now),
    (X'01984A2C00007000A000000000000207', 'Ointment',    'مرهم',    'Ointment',    1, @now, @now),
    (X'01984A2C00007000A000000000000208', 'Drops',       'قطرة',    'Drops',       1, @now, @now),
    (X'01984A2C00007000A000000000000209', 'Suppository', 'تحاميل',  'Suppository', 1, @now, @now),
    (X'01984A2C00007000A00000000000020A', 'Inhaler',     'بخاخ',    'Inhaler',     1, @now, @now),
    (X'01984A2C00007000A00000000000020B', 'Sachet',      'أكياس',   'Sachet',      1, @now, @now),
    (X'01984A2C00007000A00000000000020C', 'Gel',         'جل',      'Gel',         1, @now, @now);
