-- Made-up seed data for the SQL Server stand-in: database shho001.
CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT, phone TEXT, updated_at TEXT);
INSERT INTO customers VALUES
  (1, '한빛약국 본점', '02-555-0101', '2026-09-14 10:20:00'),
  (2, '푸른내과의원', '02-555-0177', '2026-10-02 09:15:00'),
  (3, '새봄한의원', '031-555-0142', '2026-11-21 16:40:00'),
  (4, '동산정형외과', '031-555-0190', '2026-12-01 11:05:00');
CREATE TABLE sales (id INTEGER PRIMARY KEY, customer_id INTEGER, item TEXT, qty INTEGER, amount INTEGER, sold_at TEXT);
INSERT INTO sales VALUES
  (1, 1, '비타민C 1000', 3, 36000, '2026-11-03 09:30:00'),
  (2, 2, '종합감기약', 10, 85000, '2026-11-18 14:10:00'),
  (3, 3, '소화제', 5, 20000, '2026-12-02 10:00:00'),
  (4, 1, '파스', 2, 12000, '2026-12-05 15:45:00'),
  (5, 4, '유산균', 1, 23000, '2026-12-05 17:20:00');
