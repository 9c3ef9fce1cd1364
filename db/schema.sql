-- Module Trigger Engine schema (MariaDB 10.11). status columns: 1 = active.

-- Organisation, sites, categories, modules
CREATE TABLE organisations (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(255) NULL,
    organisation_short_code VARCHAR(50) NULL,
    sub_domain VARCHAR(255) NULL,
    time_zone VARCHAR(100) NULL,
    additional_settings LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE organisation_preferences (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    page_flags LONGTEXT NULL,
    KEY ix_organisation_preferences_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE locations (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    name VARCHAR(255) NULL,
    site_short_code VARCHAR(50) NULL,
    status TINYINT NOT NULL DEFAULT 1,
    KEY ix_locations_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE category_configurations (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    module_id INT NOT NULL,
    name VARCHAR(255) NULL,
    short_code VARCHAR(50) NULL,
    configuration LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    KEY ix_category_configurations_org_module (organisation_id, module_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE acm_modules (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(255) NULL
) DEFAULT CHARSET = utf8mb4;

-- An organisation's own display name for a module
CREATE TABLE org_module_custom_names (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    module_id INT NOT NULL,
    custom_name VARCHAR(255) NULL,
    UNIQUE KEY uq_org_module_custom_names (organisation_id, module_id)
) DEFAULT CHARSET = utf8mb4;

-- Per module: where its records, state columns and checks JSON live
CREATE TABLE module_table_configs (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    module_id INT NOT NULL,
    records_table VARCHAR(64) NULL,
    records_id_column VARCHAR(64) NULL,
    state_type_column VARCHAR(64) NULL,
    checks_table VARCHAR(64) NULL,
    checks_id_column VARCHAR(64) NULL,
    checks_json_column VARCHAR(64) NULL,
    UNIQUE KEY uq_module_table_configs_module (module_id)
) DEFAULT CHARSET = utf8mb4;

-- Module associations
CREATE TABLE org_module_association_configs (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    source_module_id INT NOT NULL,
    target_module_id INT NOT NULL,
    category_id INT NULL,
    section_id INT NULL,
    check_id VARCHAR(100) NULL,
    status TINYINT NOT NULL DEFAULT 1,
    KEY ix_org_module_association_configs_source (organisation_id, source_module_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE module_record_associations (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    association_config_id INT NOT NULL,
    source_module_id INT NOT NULL,
    source_record_id INT NOT NULL,
    target_module_id INT NOT NULL,
    target_record_id INT NOT NULL,
    section_id INT NULL,
    check_id VARCHAR(100) NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_by INT NOT NULL,
    created_on DATETIME NOT NULL,
    modified_by INT NOT NULL,
    modified_on DATETIME NOT NULL,
    UNIQUE KEY uq_module_record_associations (association_config_id, source_record_id, target_record_id),
    KEY ix_module_record_associations_source (organisation_id, source_module_id, source_record_id),
    KEY ix_module_record_associations_target (organisation_id, target_module_id, target_record_id)
) DEFAULT CHARSET = utf8mb4;

-- Audit log
CREATE TABLE audit_log_history (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    module_id INT NOT NULL,
    entity_id INT NOT NULL,
    old_value LONGTEXT NULL,
    new_value LONGTEXT NULL,
    transition_history_data LONGTEXT NULL,
    created_by INT NOT NULL,
    created_by_name VARCHAR(255) NULL,
    created_on DATETIME NOT NULL,
    KEY ix_audit_log_history_entity (organisation_id, module_id, entity_id)
) DEFAULT CHARSET = utf8mb4;

-- Users and visitors
CREATE TABLE users (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    user_name VARCHAR(255) NULL,
    first_name VARCHAR(100) NULL,
    last_name VARCHAR(100) NULL,
    mobile_number VARCHAR(50) NULL,
    country_code VARCHAR(10) NULL,
    country_id INT NULL,
    user_uid VARCHAR(50) NULL,
    photo VARCHAR(1000) NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE countries (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    country_code VARCHAR(10) NOT NULL,
    KEY ix_countries_code (country_code)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE user_logins (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    user_id INT NOT NULL,
    organisation_id INT NOT NULL,
    user_uid VARCHAR(50) NULL,
    KEY ix_user_logins_user (user_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- role, user_type, verification_status, user_creation_source hold the enum member names
CREATE TABLE user_organisation (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    user_id INT NOT NULL,
    organisation_id INT NOT NULL,
    user_login_id INT NULL,
    role VARCHAR(50) NULL,
    user_type VARCHAR(50) NULL,
    verification_status VARCHAR(50) NULL,
    user_creation_source VARCHAR(50) NULL,
    is_active TINYINT(1) NOT NULL DEFAULT 1,
    is_portal_user TINYINT(1) NOT NULL DEFAULT 0,
    UNIQUE KEY uq_user_organisation (user_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE user_acm_roles (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    user_id INT NOT NULL,
    acm_role_id INT NOT NULL,
    organisation_id INT NOT NULL,
    UNIQUE KEY uq_user_acm_roles (user_id, acm_role_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE pwa_qrcode_default_roles (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    acm_role_id INT NOT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    KEY ix_pwa_qrcode_default_roles_org (organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- Sites assigned to a user
CREATE TABLE user_incident_sites (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    user_id INT NOT NULL,
    location_id INT NOT NULL,
    KEY ix_user_incident_sites_user (user_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE user_companies (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    user_id INT NOT NULL,
    organisation_id INT NOT NULL,
    company_id INT NOT NULL,
    UNIQUE KEY uq_user_companies (user_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE visitor_management (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    visitor_user_id INT NULL,
    modified_on DATETIME NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE visitor_management_checks (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    visitor_management_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    KEY ix_visitor_management_checks_vm (visitor_management_id, organisation_id)
) DEFAULT CHARSET = utf8mb4;

-- Courses
CREATE TABLE pwa_default_courses (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    location_id INT NOT NULL,
    training_batch_id INT NOT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    KEY ix_pwa_default_courses_org_site (organisation_id, location_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE batch_participants (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    batch_id INT NOT NULL,
    user_id INT NOT NULL,
    participant_course_status VARCHAR(50) NULL,
    result VARCHAR(50) NULL,
    marks INT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    created_on DATETIME NOT NULL,
    modified_on DATETIME NOT NULL,
    created_by INT NOT NULL,
    modified_by INT NOT NULL,
    KEY ix_batch_participants_user (user_id, batch_id)
) DEFAULT CHARSET = utf8mb4;

-- Quiz attempts of a batch participant
CREATE TABLE participant_quizzes (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    batch_id INT NOT NULL,
    user_id INT NOT NULL,
    status TINYINT NOT NULL DEFAULT 1,
    modified_on DATETIME NULL,
    modified_by INT NULL,
    KEY ix_participant_quizzes_user (user_id, batch_id)
) DEFAULT CHARSET = utf8mb4;

-- Trigger tables (EF entities of src/Entities/Models)
CREATE TABLE org_module_trigger_configs (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    name VARCHAR(255) NOT NULL,
    source_module_id INT NOT NULL,
    trigger_event VARCHAR(100) NOT NULL,
    source_module_type_id INT NULL,
    trigger_from_status_id TEXT NULL,
    trigger_to_status_id TEXT NULL,
    condition_section_id INT NULL,
    condition_check_id TEXT NULL,
    condition_operator VARCHAR(50) NULL,
    condition_value LONGTEXT NULL,
    target_module_id INT NOT NULL,
    target_module_type_id INT NULL,
    status INT NOT NULL,
    enable_reverse_association TINYINT(1) NOT NULL DEFAULT 0,
    reverse_section_id INT NULL,
    reverse_check_id VARCHAR(100) NULL,
    action_type VARCHAR(50) NOT NULL DEFAULT 'create_record',
    KEY ix_org_module_trigger_configs_lookup (organisation_id, source_module_id, trigger_event)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE org_module_trigger_field_mappings (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    trigger_config_id INT NOT NULL,
    source_type VARCHAR(50) NOT NULL,
    source_db_column VARCHAR(100) NULL,
    source_section_id INT NULL,
    source_check_id VARCHAR(100) NULL,
    source_static_value LONGTEXT NULL,
    target_type VARCHAR(50) NOT NULL,
    target_db_column VARCHAR(100) NULL,
    target_section_id INT NULL,
    target_check_id VARCHAR(100) NULL,
    status INT NOT NULL,
    KEY ix_org_module_trigger_field_mappings_config (trigger_config_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE module_trigger_execution_logs (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    trigger_config_id INT NOT NULL,
    organisation_id INT NOT NULL,
    source_module_id INT NOT NULL,
    source_record_id INT NOT NULL,
    trigger_event VARCHAR(100) NOT NULL,
    target_module_id INT NOT NULL,
    target_record_id INT NULL,
    action_type VARCHAR(50) NOT NULL DEFAULT 'create_record',
    source_message_id VARCHAR(100) NULL,
    previous_target_state_type_id INT NULL,
    new_target_state_type_id INT NULL,
    execution_status VARCHAR(50) NOT NULL,
    failure_reason LONGTEXT NULL,
    executed_on DATETIME(6) NOT NULL,
    executed_by INT NOT NULL,
    KEY ix_module_trigger_execution_logs_source (source_module_id, source_record_id, target_module_id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE org_module_trigger_status_mappings (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    trigger_config_id INT NOT NULL,
    source_state_type_id INT NOT NULL,
    target_state_type_id INT NOT NULL,
    status INT NOT NULL,
    KEY ix_org_module_trigger_status_mappings_config (trigger_config_id)
) DEFAULT CHARSET = utf8mb4;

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
