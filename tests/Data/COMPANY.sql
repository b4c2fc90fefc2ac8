-- A small company: financial years end in August; year code 2526 runs from September 2025.
INSERT INTO D_NOMANALYSIS VALUES (1, 'CFR'), (2, 'GAG');
INSERT INTO M_NOMINAL (NOMINAL, TITLE, LEDGER, TYPE, INPUTALLOWED, NOMAN1, NOMAN2) VALUES
    ('4000', 'Teachers', 'GEN', 'T', 'Y', 'E01', 'ZZZ'),
    ('4010', 'Support staff', 'GEN', 'T', 'Y', 'E03', ''),
    ('1000', 'Grant income', 'GEN', 'T', 'Y', 'I01', 'G01'),
    ('9000', 'Suspense', 'GEN', 'T', 'Y', 'ZZZ', ''),
    ('8000', 'Bank', 'GEN', 'B', 'Y', '', ''),
    ('7000', 'Closed', 'GEN', 'T', 'N', 'E01', '');
INSERT INTO M_ACCOUNT VALUES ('CC1', 'Main school', 'GEN'), ('CC2', 'Sixth form', 'GEN'), ('CC3', 'Trading', 'OTHER');
INSERT INTO M_PERIOD VALUES ('2425', NULL, '2025-08-31', NULL), ('2526', NULL, '2026-08-31', 'SCH'),
    ('2526', '01', '2025-09-30', 'SCH');
INSERT INTO M_BUDGET VALUES ('WORKING'), ('REVISED'), ('CURRENT'), ('FIXED');
INSERT INTO M_APBAL VALUES ('4000', 'CC1', '2526', '01', 100), ('4000', 'CC1', '2526', '02', 50),
    ('4000', 'CC2', '2526', '05', 7), ('4000', 'CC1', '2526', '06', 999), ('4000', 'CC1', '2425', '01', 777),
    ('1000', 'CC1', '2526', '01', -400), ('8000', 'CC1', '2526', '01', 55);
INSERT INTO M_APBUDGET (LEDGER, NOMINAL, ACCOUNT, BUDGETCODE, YEARCODE, PERIOD, BALANCE, COMPANYCODE, QUANTITY) VALUES
    ('GEN', '4000', 'CC1', 'CURRENT', '2526', '01', 200, 'SCH', 0), ('GEN', '4000', 'CC1', 'CURRENT', '2526', '12', 300, 'SCH', 0),
    ('GEN', '4000', 'CC1', 'FIXED', '2526', '03', 450, 'SCH', 0), ('GEN', '4000', 'CC1', 'FIXED', '2425', '03', 1, 'SCH', 0),
    ('GEN', '4000', 'CC1', 'REVISED', '2425', '01', 11, 'SCH', 0), ('GEN', '4000', 'CC1', 'REVISED', '2526', '09', 22, 'SCH', 0);
INSERT INTO M_NPBUDGET (LEDGER, NOMINAL, BUDGETCODE, YEARCODE, PERIOD, BALANCE, COMPANYCODE, QUANTITY) VALUES
    ('GEN', '4000', 'REVISED', '2425', '01', 11, 'SCH', 0), ('GEN', '4000', 'REVISED', '2526', '09', 22, 'SCH', 0);
INSERT INTO M_COMMITMENTS VALUES ('4000', 'CC1', '2526', '03', 20), ('4000', 'CC1', '2526', '11', 5),
    ('4000', 'CC1', '2425', '03', 1000);
