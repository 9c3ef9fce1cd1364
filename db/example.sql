-- Example data for the README: organisation 1 with a site, a user and a Quality Management category, and a
-- trigger config that creates a Quality Management record (module 10) when a FIR record (module 3) is created.
INSERT INTO organisations (id, name, organisation_short_code, sub_domain, time_zone, status)
VALUES (1, 'Example org', 'EX', 'example', 'UTC', 1);
INSERT INTO organisation_preferences (organisation_id, page_flags)
VALUES (1, '[{"QualityManagementV2UIDFormatOptions":{"Attributes":["OrganisationShortCode","SiteShortCode","QUALITY_MANAGEMENT_V2_SSC","CategoryShortCode","FiveDigitSerialNumber"],"Separator":"/"}}]');
INSERT INTO locations (id, organisation_id, name, site_short_code, status) VALUES (1, 1, 'Plant', 'PL', 1);
INSERT INTO users (id, user_name, first_name, last_name) VALUES (1, 'Example User', 'Example', 'User');
INSERT INTO user_organisation (user_id, organisation_id, is_active) VALUES (1, 1, 1);
INSERT INTO user_acm_roles (user_id, acm_role_id, organisation_id) VALUES (1, 3, 1);
INSERT INTO category_configurations (id, organisation_id, module_id, name, short_code, status, configuration)
VALUES (1, 1, 10, 'Welding', 'WD', 1, '{"Sections":[{"Id":1,"Checks":[{"Id":"1_title","Type":"text","Value":null}]}]}');
INSERT INTO org_module_trigger_configs (id, organisation_id, name, source_module_id, trigger_event, target_module_id, status, action_type)
VALUES (1, 1, 'FIR creates a quality record', 3, 'created', 10, 1, 'create_record');
INSERT INTO org_module_trigger_field_mappings
    (trigger_config_id, source_type, source_db_column, source_static_value, target_type, target_db_column, target_section_id, target_check_id, status)
VALUES
    (1, 'static_value', NULL, '1', 'db_column', 'site_id', NULL, NULL, 1),
    (1, 'static_value', NULL, '1', 'db_column', 'category_id', NULL, NULL, 1),
    (1, 'db_column', 'title', NULL, 'check_value', NULL, 1, '1_title', 1);
