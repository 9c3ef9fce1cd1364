-- The product's modules (ACM ids) and, per module, where its records, state type columns and checks JSON live.
INSERT INTO acm_modules (id, name) VALUES
    (1, 'Action Trackers'),
    (2, 'Breakdown Maintenance'),
    (3, 'FIR'),
    (4, 'Inspection V2'),
    (5, 'Investigations'),
    (6, 'Last Minute Risk Assessment'),
    (7, 'LotoDevices'),
    (8, 'LotoExecution'),
    (9, 'Pre Startup Safety Review'),
    (10, 'Quality Management'),
    (11, 'Safety Alerts'),
    (12, 'Work Permit V2'),
    (13, 'Users'),
    (14, 'Visitor Management');

INSERT INTO module_table_configs
    (module_id, records_table, records_id_column, state_type_column, checks_table, checks_id_column, checks_json_column)
VALUES
    (1,  'action_trackers',             'id', 'action_tracker_state_type_id',              'action_trackers_checks',             'action_tracker_id',              'checks'),
    (2,  'breakdown_maintenance',       'id', 'breakdown_maintenance_state_type_id',       'breakdown_maintenance_checks',       'breakdown_maintenance_id',       'checks'),
    (3,  'fir',                         'id', 'fir_state_type_id',                         'fir_checks',                         'fir_id',                         'checks'),
    (4,  'inspection_v2',               'id', 'inspection_state_type_id',                  'inspection_v2_checks',               'inspection_id',                  'checks'),
    (5,  'investigations',              'id', 'investigation_state_type_id',               'investigations_checks',              'investigation_id',               'checks'),
    (6,  'last_minute_risk_assessment', 'id', 'last_minute_risk_assessment_state_type_id', 'last_minute_risk_assessment_checks', 'last_minute_risk_assessment_id', 'checks'),
    (7,  'loto_devices',                'id', 'loto_devices_state_type_id',                'loto_devices_checks',                'loto_devices_id',                'checks'),
    (8,  'loto_execution',              'id', 'loto_execution_state_type_id',              'loto_execution_checks',              'loto_execution_id',              'checks'),
    (9,  'pre_startup_safety_review',   'id', 'pssr_state_type_id',                        'pre_startup_safety_review_checks',   'pssr_id',                        'checks'),
    (10, 'quality_management',          'id', 'quality_management_state_type_id',          'quality_management_checks',          'quality_management_id',          'checks'),
    (11, 'safety_alerts',               'id', 'alert_state_type_id',                       'safety_alerts_checks',               'safety_alert_id',                'checks'),
    (12, 'work_permits_v2',             'id', 'work_permit_state_type_id',                 'work_permits_v2_checks',             'work_permit_id',                 'checks');
