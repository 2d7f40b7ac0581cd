-- Test seed: a small farm-supply ERP. Rows the jobs ask about "today" are dated from CURDATE().
SET @d0 = DATE_FORMAT(CURDATE(), '%Y-%m-%d');
SET @m1 = DATE_FORMAT(CURDATE() - INTERVAL 1 MONTH, '%Y-%m-15');
SET @m2 = DATE_FORMAT(CURDATE() - INTERVAL 2 MONTH, '%Y-%m-10');
SET @d10 = DATE_FORMAT(CURDATE() - INTERVAL 10 DAY, '%Y-%m-%d');

INSERT INTO gere (code, name, tel, htel, juso, hms) VALUES
 (1001, '한빛농장', '061-123-4567', '010-1111-2222', '전남 보성군 벌교읍', 450000),
 (1002, '푸른들영농', '061-555-0001', '010-3333-4444', '전남 영광군', 0),
 (1003, '대지농자재', '061-777-0003', '', '전남 순천시', 88000),
 (30, '전화주문', '', '', '', 0),
 (32, '쿠팡', '', '', '', 0);

INSERT INTO sang (scode, sname, kug, unit, tg, ig, gem1, pjsu, weight) VALUES
 (101, '고추망', '50x80', '장', 150, 100, 140, 500, 0.05),
 (102, '하우스파이프', '25mm x 6m', '본', 32000, 25000, 30000, 10, 4.2),
 (103, '멀칭비닐', '0.02x120', '롤', 28000, 21000, 0, 0, 0),
 (104, '분수호스', '50m', '롤', 30000, 22000, 0, 0, 0),
 (105, '스프링쿨러세트', '', '세트', 55000, 40000, 0, 0, 0),
 (106, '스프링쿨러헤드', '', '개', 6000, 4000, 0, 0, 0),
 (107, '고추망', '60x90', '장', 180, 120, 0, 0, 0);
INSERT INTO scc (cno, cname) VALUES (1, '벌교창고'), (11, '영광창고');
INSERT INTO sangc (scode, cno, cjg, cjj) VALUES
 (101, 1, 500, 100), (101, 11, 200, 0), (102, 1, 30, 50), (103, 1, 0, 10), (104, 1, 120, 0), (107, 1, 40, 0);
INSERT INTO sset (scode, sn, ksc, ss) VALUES (105, 1, 104, 1), (105, 2, 106, 4);
INSERT INTO ggss (code, scode, mday, gem) VALUES (1001, 101, @m2, 130);

INSERT INTO ord (xkey, jdate, code, jname, jtel, bname, btel, gu, osg, obg1, oigub, oig) VALUES
 ('5000000001', CONCAT(@d0, ' 09:30:00'), 30, '김철수', '010-1111-2222', '김철수', '010-1111-2222', 1, 45000, 4000, 1, 45000),
 ('5000000002', CONCAT(@d0, ' 10:00:00'), 32, '이영희', '010-5555-6666', '이영희', '010-5555-6666', 0, 32000, 0, 0, 0),
 ('5000000003', CONCAT(@d0, ' 11:00:00'), 30, '박민수', '010-7777-8888', '박민수', '010-7777-8888', 3, 28000, 0, 1, 28000),
 ('5000000004', CONCAT(@d10, ' 14:00:00'), 30, '김철수', '010-1111-2222', '김영자', '010-9999-0000', 2, 96000, 4000, 1, 96000);
INSERT INTO osan (xkey, okey, scode, osu, otg) VALUES
 ('5000000001', 1, 101, 100, 150), ('5000000001', 2, 104, 1, 30000), ('5000000004', 1, 102, 3, 32000);
INSERT INTO ordbg (xkey, obno, bgem, bex) VALUES
 ('5000000001', '', 4000, 0), ('5000000003', '', 0, 1), ('5000000004', '612345678901', 4000, 1);

-- statements in date order, so the latest per customer has the largest mkey
INSERT INTO mtig (mgu, mday, no1, code, gs, vat, tgs, ig, dcg, hms, bigo, qty) VALUES
 (21, @m2, 1, 1003, 80000, 8000, 88000, 0, 0, 88000, '외상', 2),
 (21, @m1, 2, 1001, 300000, 30000, 330000, 0, 0, 330000, '파이프 납품', 10),
 (21, @m1, 3, 1002, 500000, 50000, 550000, 0, 0, 550000, '비닐 납품', 20),
 (11, @m1, 4, 1003, 70000, 7000, 77000, 0, 0, 77000, '매입', 0),
 (21, @d0, 5, 1001, 200000, 20000, 220000, 100000, 0, 450000, '고추망 납품', 1002),
 (21, @d0, 6, 1002, 100000, 10000, 110000, 660000, 0, 0, '호스 납품 완납', 4);
INSERT INTO tsan (mgu, mday, no1, no2, scode, sname, kug, su, tg, tgem, igem) VALUES
 (21, @m2, 1, 1, 104, '분수호스', '50m', 2, 40000, 80000, 44000),
 (21, @m1, 2, 1, 102, '하우스파이프', '25mm x 6m', 10, 30000, 300000, 250000),
 (21, @m1, 3, 1, 103, '멀칭비닐', '0.02x120', 20, 25000, 500000, 420000),
 (21, @d0, 5, 1, 101, '고추망', '50x80', 1000, 140, 140000, 100000),
 (21, @d0, 5, 2, 102, '', '', 2, 30000, 60000, 50000),
 (21, @d0, 6, 1, 104, '분수호스', '50m', 4, 25000, 100000, 88000);
INSERT INTO tvat (code, mday, gem, vat) VALUES (1001, @m1, 300000, 30000);
INSERT INTO kenf (kcode, kday, code, gs) VALUES (7001, @d10, 1001, 250000);

INSERT INTO dam (dam, dname) VALUES (1, '정과장');
INSERT INTO segu (gcode, gname) VALUES (1, 'A/S');
INSERT INTO ser (code, no1, mday, jek, txt, svname, svtel, gcode, dam, gu) VALUES
 (1001, 1, @d10, '분수호스 누수', '호스 연결부 교체 필요', '김철수', '010-1111-2222', 1, 1, 1),
 (1002, 2, @m1, '파이프 휨', '교환 완료', '최농부', '010-3333-4444', 1, 1, 2);
INSERT INTO tel (cday, ctime, tel, no1) VALUES (@d10, '10:20:00', '010-1111-2222', 1);
