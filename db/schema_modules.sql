-- Module record tables (MariaDB 10.11). Columns are the snake_case names of the DBO properties;
-- status and enum columns hold the enum's int value; checks columns hold the checks JSON text.

-- Action Trackers (module 1)
CREATE TABLE action_trackers (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NOT NULL,
    reported_by INT NOT NULL,
    action_tracker_timestamp DATETIME NULL,
    due_date DATETIME NULL,
    priority INT NULL,
    uid VARCHAR(100) NULL,
    action_tracker_state VARCHAR(255) NULL,
    action_tracker_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_action_trackers_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE action_trackers_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    action_tracker_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_action_trackers_checks_record (action_tracker_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE action_trackers_assignees (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    action_tracker_id INT NOT NULL,
    organisation_id INT NOT NULL,
    assigned_to INT NOT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_action_trackers_assignees_record (action_tracker_id)
) DEFAULT CHARSET = utf8mb4;

-- Breakdown Maintenance (module 2)
CREATE TABLE breakdown_maintenance (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NOT NULL,
    due_date DATETIME NULL,
    uid VARCHAR(100) NULL,
    breakdown_maintenance_state VARCHAR(255) NULL,
    breakdown_maintenance_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_breakdown_maintenance_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE breakdown_maintenance_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    breakdown_maintenance_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    transition_history LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_breakdown_maintenance_checks_record (breakdown_maintenance_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- FIR (module 3)
CREATE TABLE fir (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NOT NULL,
    fir_timestamp DATETIME NULL,
    uid VARCHAR(100) NULL,
    fir_state VARCHAR(255) NULL,
    fir_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_fir_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE fir_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    fir_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    transition_history LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_fir_checks_record (fir_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- Inspection V2 (module 4)
CREATE TABLE inspection_v2 (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NOT NULL,
    due_date DATETIME NULL,
    uid VARCHAR(100) NULL,
    inspection_state VARCHAR(255) NULL,
    inspection_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_inspection_v2_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE inspection_v2_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    inspection_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    transition_history LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_inspection_v2_checks_record (inspection_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- Investigations (module 5)
CREATE TABLE investigations (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NOT NULL,
    investigation_uid VARCHAR(100) NULL,
    investigation_state VARCHAR(255) NULL,
    investigation_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_investigations_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE investigations_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    investigation_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    transition_history LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_investigations_checks_record (investigation_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- Last Minute Risk Assessment (module 6)
CREATE TABLE last_minute_risk_assessment (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NOT NULL,
    uid VARCHAR(100) NULL,
    last_minute_risk_assessment_state VARCHAR(255) NULL,
    last_minute_risk_assessment_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_last_minute_risk_assessment_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE last_minute_risk_assessment_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    last_minute_risk_assessment_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    transition_history LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_last_minute_risk_assessment_checks_record (last_minute_risk_assessment_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- LotoDevices (module 7)
CREATE TABLE loto_devices (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NOT NULL,
    uid VARCHAR(100) NULL,
    loto_devices_state VARCHAR(255) NULL,
    loto_devices_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_loto_devices_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE loto_devices_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    loto_devices_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    transition_history LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_loto_devices_checks_record (loto_devices_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- LotoExecution (module 8)
CREATE TABLE loto_execution (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NOT NULL,
    uid VARCHAR(100) NULL,
    loto_execution_state VARCHAR(255) NULL,
    loto_execution_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_loto_execution_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE loto_execution_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    loto_execution_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    transition_history LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_loto_execution_checks_record (loto_execution_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- Pre Startup Safety Review (module 9)
CREATE TABLE pre_startup_safety_review (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NOT NULL,
    uid VARCHAR(100) NULL,
    pssr_state VARCHAR(255) NULL,
    pssr_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_pre_startup_safety_review_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE pre_startup_safety_review_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    pssr_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_pre_startup_safety_review_checks_record (pssr_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- Quality Management (module 10)
CREATE TABLE quality_management (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NOT NULL,
    uid VARCHAR(100) NULL,
    quality_management_state VARCHAR(255) NULL,
    quality_management_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_quality_management_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE quality_management_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    quality_management_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    transition_history LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_quality_management_checks_record (quality_management_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- Safety Alerts (module 11)
CREATE TABLE safety_alerts (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    category_id INT NOT NULL,
    description TEXT NULL,
    reported_by INT NOT NULL,
    alert_timestamp DATETIME NULL,
    due_date DATETIME NULL,
    uid VARCHAR(100) NULL,
    alert_state VARCHAR(255) NULL,
    alert_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_safety_alerts_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE safety_alerts_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    safety_alert_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    transition_history LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_safety_alerts_checks_record (safety_alert_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE safety_alerts_assignees (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    safety_alert_id INT NOT NULL,
    assigned_to INT NOT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_safety_alerts_assignees_record (safety_alert_id)
) DEFAULT CHARSET = utf8mb4;

-- Work Permit V2 (module 12); the permit type is in work_permits_v2_job_types
CREATE TABLE work_permits_v2 (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    due_date DATETIME NULL,
    start_date DATETIME NOT NULL,
    end_date DATETIME NOT NULL,
    uid VARCHAR(100) NULL,
    work_permit_state VARCHAR(255) NULL,
    work_permit_state_type_id INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_work_permits_v2_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE work_permits_v2_job_types (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    work_permit_id INT NOT NULL,
    category_id INT NOT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_work_permits_v2_job_types_record (work_permit_id)
) DEFAULT CHARSET = utf8mb4;
CREATE TABLE work_permits_v2_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    work_permit_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_work_permits_v2_checks_record (work_permit_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- State changes made by ModuleStatusRepo.UpdateStatusAsync
CREATE TABLE module_record_status_history (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    module_id INT NOT NULL,
    record_id INT NOT NULL,
    previous_state_type_id INT NULL,
    new_state_type_id INT NOT NULL,
    trigger_name VARCHAR(100) NULL,
    comment TEXT NULL,
    created_by INT NOT NULL,
    created_on DATETIME NOT NULL,
    KEY ix_module_record_status_history_record (organisation_id, module_id, record_id)
) DEFAULT CHARSET = utf8mb4;
