-- A second company whose only year is coded Y26.
INSERT INTO M_PERIOD VALUES ('Y26', NULL, '2026-08-31', NULL);
INSERT INTO M_BUDGET VALUES ('OTHER');
