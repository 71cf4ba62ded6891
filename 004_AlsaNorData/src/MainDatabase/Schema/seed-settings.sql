-- seed-settings: the default row of every app_settings key the program reads. Run at every
-- startup with @now; a key that already has a row keeps its value. An empty value means "use
-- the program's built-in default" for the approval thresholds.

INSERT INTO app_settings (setting_key, setting_value, value_type, scope, is_secret, updated_at_utc)
VALUES
    ('printer.paper_width_mm',               '80',    'int',    'Device', 0, @now),
    ('printer.open_drawer_on_print',         'true',  'bool',   'Device', 0, @now),
    ('printer.name',                         '',      'string', 'Device', 0, @now),
    ('scanner.suffix_key',                   'Enter', 'string', 'Device', 0, @now),
    ('sale.near_expiry_warn_days',           '90',    'int',    'Tenant', 0, @now),
    ('business.day_cutoff_minutes',          '120',   'int',    'Tenant', 0, @now),
    ('approval.large_expense_amount',        '',      'int',    'Tenant', 0, @now),
    ('approval.stock_count_shortage_units',  '',      'int',    'Tenant', 0, @now),
    ('approval.price_cut_percent',           '',      'int',    'Tenant', 0, @now),
    ('backup.secondary_path',                '',      'string', 'Device', 0, @now),
    ('import.price_jump_warn_percent',       '100',   'int',    'Tenant', 0, @now),
    ('pricing.default_margin_percent',       '25',    'int',    'Tenant', 0, @now),
    ('ui.theme',                             'Light', 'string', 'Device', 0, @now),
    ('sale.max_discount_percent',            '0',     'int',    'Tenant', 0, @now),
    ('sale.max_invoice_discount_percent',    '0',     'int',    'Tenant', 0, @now),
    ('alerts.expiry_days_ahead',             '90',    'int',    'Tenant', 0, @now)
ON CONFLICT (setting_key) DO NOTHING;
